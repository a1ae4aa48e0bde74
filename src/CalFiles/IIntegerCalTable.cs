/*
 * Maps an integer-valued table to LINQ to SQL, with an Int primary key Index and a non-null Int
 * Value.
 */
using System;
using System.Data.Linq.Mapping;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public interface IIntegerCalTable
    {
        [Column(Storage = "m_Index", DbType = "Int NOT NULL", IsPrimaryKey = true)]
        int Index { get; set; }
        [Column(Storage = "m_Value", DbType = "Int NOT NULL")]
        int Value { get; set; }
    }
}
