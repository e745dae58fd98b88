/*
 * Version number of the helper's plan and result schema.
 */
namespace Dalvotec.Directory.Internal;
internal static class DirectoryProtocol
{
internal const int SchemaVersion=2;
}
