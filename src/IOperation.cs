/*
 * Gives implementing row types one shared nullable OPERATION_ID property.
 */
namespace ZenteVik
{
    public interface IOperation
    {
        int? OPERATION_ID { get; set; }
    }
}
