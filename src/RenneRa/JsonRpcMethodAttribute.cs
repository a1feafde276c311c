using System;

namespace RenneRa
{
    /// <summary>
    /// Marks a public method of a JsonRpcService as callable as "namespace::method". The two
    /// strings are the required version and the access level; "" keeps the default.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JsonRpcMethodAttribute : Attribute
    {
        public JsonRpcMethodAttribute(string a_version = "", string a_access = "")
        {
        }
    }

    public static class JsonRpcMethod
    {
        public const string ALLOW = "allow";
    }

    /// <summary>
    /// JSON-RPC 2.0 error codes.
    /// </summary>
    public enum error_response
    {
        PARSE = -32700,
        INVALID_REQUEST = -32600,
        METHOD_NOT_FOUND = -32601,
        INVALID_PARAMS = -32602,
        INTERNAL = -32603
    }

    /// <summary>
    /// An error reply: thrown by a method to answer with this code, message and data.
    /// </summary>
    public class JsonRpcException : Exception
    {
        public readonly int code;

        public readonly string message;

        public readonly object data;

        public JsonRpcException(int a_code, string a_message, object a_data = null)
            : base(a_message)
        {
            code = a_code;
            message = a_message;
            data = a_data;
        }
    }
}
