/*
 * Logging scope: Errors is 0, the default, and ErrorsAndData is 1.
 */
namespace CysaFen
{
    public enum ActionsToLog
    {
        Errors,
        ErrorsAndData
    }
}
