/*
 * Report kinds numbered from XReport = 0, with Terminals last, as 4.
 */
namespace SeldaVex
{
    public enum EFTReportType
    {
        XReport = 0,
        ZReport,
        Banking,
        EndOfDay,
        Terminals
    }
}
