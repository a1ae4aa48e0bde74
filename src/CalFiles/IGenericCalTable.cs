/*
 * Maps a LINQ to SQL table of non-null double values keyed by an integer primary key Index.
 */
using System;
using System.Data.Linq.Mapping;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public interface IGenericCalTable
    {
        [Column(Storage = "m_Index", DbType = "Int NOT NULL", IsPrimaryKey = true)]
        int Index { get; set; }
        [Column(Storage = "m_Value", DbType = "Float NOT NULL")]
        double Value { get; set; }
    }
}
