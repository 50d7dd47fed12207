using System;

namespace TorroZo.Common.Hosting.AspNetCore.Swagger
{
    /// <summary>
    /// Attribute to define the type of a transformed response in API documentation.
    /// </summary>
    public class TransformedResponseTypeAttribute : TransformedResponseAttribute
    {
        /// <summary>
        /// The parameter order differs from the base: contextIdentifier comes before statusCode
        /// here, after it in the base call.
        /// </summary>
        public TransformedResponseTypeAttribute(Type originalType, string? contextIdentifier = null, int statusCode = StatusCodes.Status200OK, bool showTransformedStructure = true) 
            : base(originalType, statusCode, contextIdentifier, showTransformedStructure)
        {
        }
    }
}
