/*
 * Reads global preprocessor definitions from code, keeping each name with the first word of its
 * value, and gives the {&name} form that references it.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Brironix.ERPAnalyser.ProgressFileInfo
{
    public class ProgressConstant
    {
        public string ConstantName { get; private set; }
        public string FieldName { get; private set; }

        /// <summary>
        /// ProgressFile matches this form in code and joins matched columns back to their constant
        /// through it.
        /// </summary>
        public string ConstantCode 
        {
            get 
            { 
                return "{&" + ConstantName + "}"; 
            } 
        }


        public static ProgressConstant[] ReadCodeForConstants(string code)
        {
            // Example: "&GLOBAL-DEFINE UD_Col Number01" gives ConstantName UD_Col and FieldName
            // Number01.
            return Regex.Matches(code, @"&GLOBAL-DEFINE\s+[^\s]+\s+\w+", RegexOptions.Singleline | RegexOptions.IgnoreCase).Select(i => i.Value.Split(new String[] { " ", "\t" }, StringSplitOptions.RemoveEmptyEntries)).Where(split => split.Length > 2).Select(split => new ProgressConstant
            {
                ConstantName = split[1],
                FieldName = split[2]
            }).ToArray();
        }
    }
}
