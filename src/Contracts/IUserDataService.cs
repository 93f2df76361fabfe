/*
 * Declares the asynchronous operations on User records: lookups by Guid, by email or by several
 * search fields, single and bulk creation, update, deletion and sending a verification.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts
{
    public interface IUserDataService
    {
        Task<User> GetUserById(Guid id);

        Task<User> GetUserByIdNonHierarchy(Guid id);

        Task<User> GetUserByEmail(string email);

        Task<List<User>> GetUsersByIds(List<Guid> userIds);

        Task<List<User>> CreateUserBulk(List<User> users);

        Task<User> UpdateUser(Guid id, User user);

        Task<User> CreateUser(User user, string authToken, string tenantId, bool sendVerifcation);

        Task<User> CreateUserNoHierarchy(User user, string authToken, string tenantId, bool sendVerifcation, string roleName);

        Task DeleteUser(Guid id);

        /// <summary>
        /// Returns no value, so any result reaches the caller only through the Stream argument the
        /// caller supplies.
        /// </summary>
        Task GetUserByIdToStream(Guid id, Stream stream);

        Task<User> GetUserBySearchProperties(string emailAddress, string uniqueIdentifier, string firstName, string lastName);

        /// <summary>
        /// Answers only whether a match exists, as a bool, without returning the User.
        /// </summary>
        Task<bool> EmailExists(string email);

        Task SendVerification(Guid userId, string authToken, string tenantId, string json = "");
    }
}
