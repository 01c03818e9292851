namespace Nucleus_GateWay.Utilities
{
    /// <summary>
    /// The CLR type of a Web API field; each name is a System type name.
    /// </summary>
    public enum DataType
    {
        String, Int32, Int64, Decimal, Double, Boolean, DateTime
    }

    /// <summary>
    /// One field of a row in a Web API data list.
    /// </summary>
    public class BaseDataType
    {
        public string FieldName { get; set; }
        public DataType ValueType { get; set; }
        public object Value { get; set; }
    }
}
