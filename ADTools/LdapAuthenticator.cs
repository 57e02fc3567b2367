using System;
using System.DirectoryServices;
using Serilog;

namespace ADTools
{
    public class LdapAuthenticator
    {
        /// <summary>
        /// Binds to the directory as the user. Host, port and protocol come from the specific
        /// domain controller when one is given, else from the request.
        /// </summary>
        public static bool Authenticate(
            AuthRequest authRequest,
            SpecificDomainControllerForAuthentication? specificDomainController
        )
        {
            // A directory takes a bind with an empty password as anonymous and lets it through.
            if (string.IsNullOrEmpty(authRequest.password))
            {
                Log.Warning("Empty password for {dn}, authentication refused", authRequest.distinguishedName);
                return false;
            }

            string protocol = specificDomainController?.AuthDcProtocol ?? authRequest.protocol;
            string host = specificDomainController?.AuthDcHost ?? authRequest.domain;
            int port = specificDomainController?.AuthDcPort ?? authRequest.port;
            string ldapPath = $"LDAP://{host}:{port}/{authRequest.baseProp}";
            Log.Debug($"Authenticating {authRequest.distinguishedName} at {ldapPath}");

            try
            {
                using (var entry = new DirectoryEntry(ldapPath, authRequest.distinguishedName, authRequest.password))
                {
                    entry.AuthenticationType = protocol.ToLower() == "ldaps"
                        ? AuthenticationTypes.Encryption
                        : AuthenticationTypes.Signing;
                    // Forces the bind
                    _ = entry.NativeObject;
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Warning(e, "Bind failed for {dn}", authRequest.distinguishedName);
                return false;
            }
        }
    }
}
