/*
 * Sends a titled HTML report out as a saved PDF, a shared PDF or a print job, and opens a store
 * page.
 */
using System.Threading.Tasks;

namespace IxveRo.Services.Reports
{
    public interface IReportOutputService
    {
        Task<ReportOutputResult> SavePdfAsync(string title, string htmlContent);
        Task<ReportOutputResult> SharePdfAsync(string title, string htmlContent);
        Task<ReportOutputResult> PrintAsync(string title, string htmlContent);
        Task OpenAcrobatStoreAsync();
    }
}
