/*
 * Declares export of one test result, given by its long id, as xlsx bytes.
 */
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Services
{
    public interface IExportService
    {
        Task<byte[]> ExportTestResultAsXlsxAsync(long testResultId);
    }
}
