/*
 * Declares attribute types under the SQLite namespace so model classes marking tables, columns and
 * ignored properties compile without a database library; each attribute only stores the name it
 * receives.
 */
using System;

namespace SQLite
{
    /// <summary>テーブル名・列名の属性（IxbeVo の Model が付けている。このアプリでは実体を使わない）。</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
        public TableAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IgnoreAttribute : Attribute
    {
    }
}
