/*
 * Defines an empty class with no members and no interface.
 */
namespace NorraTix
{
    public class LogWriterStub
    {
    }
}
