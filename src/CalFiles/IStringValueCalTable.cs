/*
 * Maps text values of up to 500 characters keyed by an integer primary key; Value, unlike Index,
 * may be NULL.
 */
using System;
using System.Data.Linq.Mapping;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public interface IStringValueCalTable
    {
        [Column(Storage = "m_Index", DbType = "Int NOT NULL", IsPrimaryKey = true)]
        int Index { get; set; }
        [Column(Storage = "m_Value", DbType = "varchar(500)")]
        string Value { get; set; }
    }
}
