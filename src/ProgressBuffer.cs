/*
 * Extracts buffer declarations from procedure code, pairing each buffer with its table and with
 * that table name minus any leading tt prefix.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;


namespace Brironix.ERPAnalyser.ProgressFileInfo
{
    public class ProgressBuffer
    {
        public string BufferName { get; private set; }
        public string TableName  { get; private set; }
        public string DBTableName { get; set; }

        /// <summary>
        /// Example: "define buffer bCust for ttCustomer" splits into five tokens, giving BufferName
        /// bCust, TableName ttCustomer and DBTableName Customer; tokens joined by a line break stay
        /// together, so that match is skipped.
        /// </summary>
        public static ProgressBuffer[] ReadCodeForBuffers(string code)
        {
            return Regex.Matches(code, @"define\s+buffer\s+[^\s]+\s+for\s+\w+", RegexOptions.IgnoreCase).Select(b => b.Value.Split(new String[] { " ", "\t" }, StringSplitOptions.RemoveEmptyEntries)).Where(split => split.Length == 5).Select(split => new ProgressBuffer
            {
                TableName = split[4],
                BufferName = split[2],
                DBTableName = split[4].StartsWith("tt", StringComparison.InvariantCultureIgnoreCase) ? split[4].Substring(2) : split[4],
            }).ToArray();
        }
    }
}
