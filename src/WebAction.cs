/*
 * Eight web actions numbered 0 to 7, with GridView first and default.
 */
namespace CysaFen
{

    public enum WebAction
    {
        GridView,
        Redirect,
        EditOrder,
        GetReport,
        DetailsView,
        PathReport,
        TerminateCase,
        ShareReport
    }
}
