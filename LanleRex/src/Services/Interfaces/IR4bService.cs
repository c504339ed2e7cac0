/*
 * Declares asynchronous R4b calls for login, token refresh, password change, certificate listing
 * and fetching, device assignment and order creation, plus a synchronous culture-change notice.
 */
using System;
using System.Threading.Tasks;
using ElleVex.Models.Additionals;
using LanleRex.Database.Models;
using LanleRex.Models.R4B;

namespace LanleRex.Services.Interfaces
{
    public interface IR4bService
    {
        Task<R4BResponse> LoginRequest(string login, string password);
        Task<R4BResponse> GetUserCertificates(AuthToken userData);
        Task<R4BResponse> ChangePassword(AuthToken userData, string old_password, string new_password);
        Task<R4BResponse> RefreshToken(string old_token);
        Task<R4BResponse> AssignDeviceToCertificate(AssignDeviceToCertificateModel data);
        Task<R4BResponse> GetCertificate(int ID, string token);
        /// <summary>
        /// The order password is a Guid, the same type as UserData.LastCertOrderPass.
        /// </summary>
        Task<CreateOrderResponse> CreateOrder(Guid password, string token);
        Task<Certificate> GetLastCertificate(UserData user);
        void ChangedCulture(string CultureName);
    }
}
