using System;
using System.Configuration;
using System.Security;

namespace ValteFen.Factories
{
    /// <summary>
    /// Asks the user for credentials: gets the session, a setter for the user name and a setter
    /// for the password, and returns false when the user gave up.
    /// </summary>
    public delegate bool RequestCredentials<T1, T2, T3>(T1 session, T2 setDomainUser, T3 setPassword);

    /// <summary>
    /// A session that needs credentials (NAS, cloud). A cloud session keeps them in
    /// SessionConfiguration; a NAS share's account is kept by 014 under the share's name.
    /// </summary>
    public interface ISessionAuthentication : ISession
    {
        bool HasValidCredentials { get; }

        Configuration SessionConfiguration { get; }

        /// <summary>
        /// Signs in with the stored credentials.
        /// </summary>
        void Login();

        /// <summary>
        /// Shows the transport's sign-in inside content (a WPF ContentControl) of the owner window.
        /// </summary>
        void Authorize(object owner, object content);

        void Authorize(RequestCredentials<ISession, Action<string>, Action<SecureString>> requestCredentials);
    }
}
