namespace Brironix.ERPAnalyser.ProgressFileInfo
{
    public class UDField
    {
        public string TableName { get; set; }
        public string FieldName { get; set; }
        public string ConstantName { get; set; }

        /// <summary>
        /// Internal constructor, so instances are built only inside this assembly.
        /// </summary>
        internal UDField() { }
    }
}
