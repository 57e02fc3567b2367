/*
 * Searches a directory over LDAP for user objects and streams each match as a FoundAdUser through
 * an observable. The connection settings are fixed at construction. SearchUsersInGroup builds a
 * transitive group-membership filter around an escaped group DN and hands it to
 * SearchUsersByStaticQuery. That method binds, runs a paged subtree search and fills each user's
 * fields from the attribute-name lists in LdapAttributesMappings. Nothing runs until subscription,
 * and each subscription binds and searches again on the subscribing thread, completing after the
 * last result.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using Serilog;

namespace ADTools
{
    /// <summary>
    /// Holds one server connection description. Every search opens its own DirectoryEntry from
    /// these values, so an instance keeps no open connection between searches.
    /// </summary>
    public class LdapSearcher(
        string protocol,
        string server,
        int port,
        string searchBase,
        string username,
        string password
    )
    {
        /// <summary>
        /// Exact userAccountControl values whose disabled bit (2) is set, each combined with other
        /// common flags. A value not in this list counts as disabled too when its disabled bit is
        /// set.
        /// </summary>
        static List<string> disabledAccountsCodesList =
        [
            "514",
            "546",
            "66050",
            "66082",
            "262658",
            "262690",
            "328194",
            "328226",
        ];

        /// <summary>
        /// Copied once from the primary constructor parameters and never reassigned, so all
        /// searches from one instance use the same server, base and credentials.
        /// </summary>
        string _protocol = protocol;
        string _server = server;
        int _port = port;
        string _searchBase = searchBase;
        string _username = username;
        string _password = password;

        /// <summary>
        /// Returns the first value of the first listed attribute that the result contains with at
        /// least one value, so list order sets priority: with ["givenName", "displayName"],
        /// givenName wins whenever it is present. Further values of a multi-valued attribute are
        /// ignored. An empty list or no matching attribute gives "".
        /// </summary>
        static string SelectFirstNonEmptyFromAttributes(
            SearchResult result,
            List<string> attributes
        )
        {
            foreach (string attribute in attributes)
            {
                if (result.Properties.Contains(attribute) && result.Properties[attribute].Count > 0)
                {
                    return result.Properties[attribute][0].ToString() ?? "";
                }
            }
            return "";
        }

        /// <summary>
        /// Escapes the characters that carry meaning inside an LDAP filter value, so a value cannot
        /// end the assertion early or act as a wildcard. For example, "a*(b)" becomes
        /// "a\2a\28b\29". Null and empty input both give "".
        /// </summary>
        static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            var escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    // The backslash is rewritten in the same single pass as the other characters,
                    // so backslashes added by earlier escapes are never escaped a second time.
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Returns a cold observable: the bind and the search happen inside each subscription, and
        /// staticQuery is used as the filter unchanged, so the caller must escape any values it
        /// embeds.
        /// </summary>
        public IObservable<FoundAdUser> SearchUsersByStaticQuery(
            string staticQuery,
            LdapAttributesMappings mappings,
            int pageSize = 1000
        )
        {
            Log.Debug(
                "LdapSearcher#SearchUsersByStaticQuery() {@staticQuery} {@mappings} {@pageSize}",
                staticQuery,
                mappings,
                pageSize
            );
            return Observable.Create<FoundAdUser>(observer =>
            {
                // Only "ldaps" (in any case) selects encryption. Any other protocol binds in the
                // clear: Signing takes effect only together with Secure, which is not set.
                bool verifySSLCertificate = _protocol.ToLower() == "ldaps";
                string ldapPath = $"LDAP://{_server}:{_port}/{_searchBase}";

                Log.Debug($"Searching LDAP by query {staticQuery}");
                Log.Debug($"LDAP path: {ldapPath}");
                Log.Debug($"Search base: {_searchBase}");
                Log.Debug($"Username: {_username}");
                // Only the password length is logged, which is enough to spot an empty or
                // truncated password.
                Log.Debug($"Password length: {_password.Length}");

                // Creating the entry does not contact the server. The NativeObject read below
                // forces the bind, so bad credentials or an unreachable server fail here, before
                // any search is built.
                using (var entry = new DirectoryEntry(ldapPath, _username, _password))
                {
                    // Set authentication type based on protocol
                    if (verifySSLCertificate)
                    {
                        // Encryption requests an SSL/TLS connection, so the configured port must
                        // accept LDAPS.
                        entry.AuthenticationType = AuthenticationTypes.Encryption;
                    }
                    else
                    {
                        entry.AuthenticationType = AuthenticationTypes.Signing;
                    }

                    // Test the connection
                    _ = entry.NativeObject;
                    Log.Debug("Bind successful");
                    using (var searcher = new DirectorySearcher(entry))
                    {
                        // The six fixed attributes below are requested because the FoundAdUser
                        // fields further down read them regardless of the mappings.
                        searcher.Filter = staticQuery;

                        // Load mapped properties
                        searcher.PropertiesToLoad.Add("cn"); // Common Name
                        searcher.PropertiesToLoad.Add("distinguishedName");
                        searcher.PropertiesToLoad.Add("objectGUID");
                        searcher.PropertiesToLoad.Add("userAccountControl");
                        searcher.PropertiesToLoad.Add("userPrincipalName");
                        searcher.PropertiesToLoad.Add("sAMAccountName");

                        // Every attribute named in any mapping list is loaded, so
                        // SelectFirstNonEmptyFromAttributes can find it on the result.
                        foreach (var property in mappings.FirstName)
                            searcher.PropertiesToLoad.Add(property);
                        foreach (var property in mappings.LastName)
                            searcher.PropertiesToLoad.Add(property);
                        foreach (var property in mappings.EmailAddress)
                            searcher.PropertiesToLoad.Add(property);
                        foreach (var property in mappings.Department)
                            searcher.PropertiesToLoad.Add(property);
                        foreach (var property in mappings.PhoneNumber)
                            searcher.PropertiesToLoad.Add(property);
                        foreach (var property in mappings.PostalCode)
                            searcher.PropertiesToLoad.Add(property);
                        foreach (var property in mappings.Prefecture)
                            searcher.PropertiesToLoad.Add(property);
                        foreach (var property in mappings.Ward)
                            searcher.PropertiesToLoad.Add(property);
                        foreach (var property in mappings.Address)
                            searcher.PropertiesToLoad.Add(property);

                        searcher.SearchScope = SearchScope.Subtree;
                        // A nonzero PageSize makes the searcher fetch results page by page, so
                        // result sets larger than the server's per-query size limit still arrive
                        // in full.
                        searcher.PageSize = 500; // Server-side paging
                        // Referrals are followed, so some results may come from servers other than
                        // _server even though SourceDC is still set to _server.
                        searcher.ReferralChasing = ReferralChasingOption.All;

                        // The result collection holds unmanaged resources and is disposed when the
                        // block ends.
                        using (var results = searcher.FindAll())
                        {
                            Log.Debug(
                                "Found {@resultsCount} users in by query {@staticQuery}",
                                results.Count,
                                staticQuery
                            );
                            // Each user is pushed to the observer as soon as it is read, while the
                            // entry, searcher and results are still open. The subscriber's OnNext
                            // therefore runs inside this loop on the same thread.
                            foreach (SearchResult result in results)
                            {
                                Log.Debug("Raw search result {@Result}", result);
                                // objectGUID is binary. Guid(byte[]) reads the first three fields
                                // in little-endian order, which matches how the directory stores
                                // them, and ToString then gives the usual hyphenated form.
                                byte[] guidBytes = (byte[])result.Properties["objectGUID"][0];
                                Guid guid = new Guid(guidBytes);

                                // AccountIsEnabled parses as Count == 0 || (!inList && bit 2
                                // clear), because && binds tighter than ||. A missing value counts
                                // as enabled. 512 is not in the list and 512 & 2 = 0, so the
                                // account is enabled. 514 is in the list, so it is disabled. 18 is
                                // not in the list, but 18 & 2 = 2, so it is disabled too.
                                var foundUser = new FoundAdUser
                                {
                                    SourceDC = _server,
                                    DistinguishedName = result
                                        .Properties["distinguishedName"][0]
                                        .ToString()
                                        ?? "",
                                    Base = _searchBase,
                                    ObjectGUID = guid.ToString(),
                                    AccountIsEnabled =
                                        result.Properties["userAccountControl"].Count == 0
                                        || !disabledAccountsCodesList.Contains(
                                            result.Properties["userAccountControl"][0].ToString()
                                                ?? ""
                                        )
                                        && (Convert.ToInt32(result.Properties["userAccountControl"][0]) & 2) == 0,
                                    FirstName = SelectFirstNonEmptyFromAttributes(
                                        result,
                                        mappings.FirstName
                                    ),
                                    LastName = SelectFirstNonEmptyFromAttributes(
                                        result,
                                        mappings.LastName
                                    ),
                                    EmailAddress = SelectFirstNonEmptyFromAttributes(
                                        result,
                                        mappings.EmailAddress
                                    ),
                                    Department = SelectFirstNonEmptyFromAttributes(
                                        result,
                                        mappings.Department
                                    ),
                                    PhoneNumber = SelectFirstNonEmptyFromAttributes(
                                        result,
                                        mappings.PhoneNumber
                                    ),
                                    PostalCode = SelectFirstNonEmptyFromAttributes(
                                        result,
                                        mappings.PostalCode
                                    ),
                                    Prefecture = SelectFirstNonEmptyFromAttributes(
                                        result,
                                        mappings.Prefecture
                                    ),
                                    Ward = SelectFirstNonEmptyFromAttributes(result, mappings.Ward),
                                    Address = SelectFirstNonEmptyFromAttributes(
                                        result,
                                        mappings.Address
                                    ),
                                    // Not mapped because obligatory attributes from ActiveDirectory
                                    UPN = SelectFirstNonEmptyFromAttributes(
                                        result,
                                        ["userPrincipalName"]
                                    ),
                                    SamAccountName = SelectFirstNonEmptyFromAttributes(
                                        result,
                                        ["sAMAccountName"]
                                    ),
                                };
                                Log.Debug("Created FoundAdUser {@FoundAdUser}", foundUser);
                                observer.OnNext(foundUser);
                            }
                        }
                    }
                }

                // Completion is signalled only after every result has been emitted. An exception
                // thrown earlier skips this line.
                observer.OnCompleted();
                // All the work is already done by the time the subscription is returned, so there
                // is nothing left for disposal to cancel.
                return Disposable.Empty;
            });
        }

        /// <summary>
        /// Finds users who are members of the group either directly or through nested groups.
        /// </summary>
        public IObservable<FoundAdUser> SearchUsersInGroup(
            string groupDN,
            LdapAttributesMappings mappings,
            int pageSize = 1000
        )
        {
            // The matching rule OID 1.2.840.113556.1.4.1941 makes memberOf match through chains of
            // nested groups. The DN is escaped as a filter value. For example, "CN=Doe\, J
            // (HQ),DC=x" becomes "CN=Doe\5c, J \28HQ\29,DC=x".
            var combinedFilter = $"(&(objectClass=user)(memberOf:1.2.840.113556.1.4.1941:={EscapeLdapFilterValue(groupDN)}))"; // Nested group search for membership
            return SearchUsersByStaticQuery(combinedFilter, mappings, pageSize);
        }
    }
}
