/*
 * Declares a callback type that takes a JSON request and a context object and returns a
 * JsonRpcException.
 */
namespace RenneRa
{
    public delegate JsonRpcException PreProcessHandler(JBusType.json request, object context);
}
