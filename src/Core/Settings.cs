using System;
using System.Linq;

namespace Brironix.ERPAnalyser.Core
{
    public static class Settings
    {
        /// <summary>
        /// The user-defined column names of the ERP tables: Character01-Character10,
        /// Number01-Number20, Date01-Date20, CheckBox01-CheckBox20 and ShortChar01-ShortChar10.
        /// </summary>
        public static string[] UDColumnNames { get; } = new[]
        {
            Tuple.Create("Character", 10),
            Tuple.Create("Number", 20),
            Tuple.Create("Date", 20),
            Tuple.Create("CheckBox", 20),
            Tuple.Create("ShortChar", 10)
        }.SelectMany(column => Enumerable.Range(1, column.Item2).Select(i => column.Item1 + i.ToString("00"))).ToArray();
    }
}
