/*
 * One user-defined field found in code: table, field and constant name, empty when none.
 */
namespace Brironix.ERPAnalyser.ProgressFileInfo
{
    public class UDField
    {
        public string TableName { get; set; }
        public string FieldName { get; set; }
        public string ConstantName { get; set; }

        public UDField() { }
    }
}
