/*
 * Declares four asynchronous certificate operations; each takes a CertRequest and yields a
 * CertResponse task.
 */
using System.Threading.Tasks;
using LanleRex.Services.Moldes.Certificate;

namespace LanleRex.Services.Interfaces
{
    public interface ICertificateService
    {
        Task<CertResponse> GetStatus(CertRequest request);
        Task<CertResponse> CertificateSignRequest(CertRequest request);
        Task<CertResponse> GetCertificate(CertRequest request);
        Task<CertResponse> CertificateReceived(CertRequest request);
    }
}
