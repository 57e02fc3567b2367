/*
 * Turns an inbound auth request into an LDAP credential check and returns whether it succeeds.
 * When the configuration names a protocol, host and port for a domain controller, those are passed
 * along with the request; otherwise null is passed and LdapAuthenticator gets only the request's
 * own fields.
 */
using ADTools;
using System;
using TrustLoginADConnector.Messages.In;

namespace TrustLoginADConnector.Services
{
    public class AuthService
    {
        public static Boolean Authenticate(AuthRequestMessage authRequestMessage)
        {
            AuthRequest authRequest = new AuthRequest
            {
                protocol = authRequestMessage.protocol,
                port = authRequestMessage.port,
                domain = authRequestMessage.domain,
                baseProp = authRequestMessage.baseProp,
                distinguishedName = authRequestMessage.distinguishedName,
                password = authRequestMessage.password
            };

            SpecificDomainControllerForAuthentication specificDomainControllerForAuthentication = null;
            ConfigSettings config = ConfigService.GetConfig();

            // All three settings must be present, so one missing leaves the whole override unused;
            // GetConfig throws if ConfigService.Initialize has not run.
            if (config.AuthDcProtocol != null && config.AuthDcHost != null && config.AuthDcPort != null)
            {
                specificDomainControllerForAuthentication = new SpecificDomainControllerForAuthentication
                {
                    AuthDcProtocol = config.AuthDcProtocol,
                    AuthDcHost = config.AuthDcHost,
                    AuthDcPort = config.AuthDcPort.Value
                };
            }

            return LdapAuthenticator.Authenticate(authRequest, specificDomainControllerForAuthentication);
        }
    }
}
