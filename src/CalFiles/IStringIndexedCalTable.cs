/*
 * Maps non-null double values keyed by a text primary key Index, where IGenericCalTable uses an
 * integer key instead.
 */
using System;
using System.Data.Linq.Mapping;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public interface IStringIndexedCalTable
    {
        [Column(Storage = "m_Index", DbType = "varchar(max) NOT NULL", IsPrimaryKey = true)]
        string Index { get; set; }
        [Column(Storage = "m_Value", DbType = "Float NOT NULL")]
        double Value { get; set; }
    }
}
