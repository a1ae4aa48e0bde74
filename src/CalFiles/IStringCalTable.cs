/*
 * Maps a string Index-Value pair as varchar(500); no column is marked primary key or NOT NULL.
 */
using System.Data.Linq.Mapping;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public interface IStringCalTable
    {
        [Column(Storage = "m_Index", DbType = "varchar(500)")]
        string Index { get; set; }
        [Column(Storage = "m_Value", DbType = "varchar(500)")]
        string Value { get; set; }
    }
}
