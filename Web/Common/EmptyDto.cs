/*
 * Declares a class that has no members at all.
 */
namespace Web.Common
{
    public class EmptyDto
    {
    }
}
