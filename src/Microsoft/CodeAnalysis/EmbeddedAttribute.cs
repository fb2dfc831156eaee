/*
 * Declares an empty, sealed, internal marker attribute carrying no data.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
