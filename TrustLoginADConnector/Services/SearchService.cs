/*
 * Runs an LDAP user search described by an incoming request and streams the results back as
 * messages. ExecuteSearchOperation wraps the work in a lazy observable. On subscription,
 * ExecuteSearch builds one LdapSearcher and one set of attribute mappings from the request,
 * searches once per group search term, and tags each found user with that term's group DN and
 * match criteria ids. Each tagged user becomes a StructuralUpdateMessage, and when every search
 * completes, one SearchOperationCompleteMessage reports how many updates were sent. An error from
 * any search goes to the subscriber and ends the stream without the completion message.
 */
using ADTools;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using TrustLoginADConnector.Messages;
using TrustLoginADConnector.Messages.In;
using TrustLoginADConnector.Messages.Out;
using System.Text.Json;

namespace TrustLoginADConnector.Services
{
    public class SearchService
    {
        // Constructor
        public SearchService()
        {
        }

        // Method to execute search and return messages via observable
        public IObservable<BaseMessage> ExecuteSearchOperation(SearchOperationRequestMessage message)
        {
            Serilog.Log.Debug("SearchService#ExecuteSearchOperation(); id: {id}", message.id);

            // Counts mapped users so the completion message can report the total; for example, two
            // terms finding 2 and 1 users give 3.
            int count = 0;  // Counter for the processed items

            // Observable.Create defers everything, so no searcher is built and no search starts
            // until something subscribes.
            return Observable.Create<BaseMessage>(observer =>
            {
                Serilog.Log.Debug("SearchService#ExecuteSearchOperation() created observable");

                // Subscribe to the search results observable
                var searchDisposable = ExecuteSearch(message)
                    .Select(item =>
                    {
                        // Interlocked keeps the count correct if results from different terms
                        // arrive on different threads, which SelectMany allows.
                        Interlocked.Increment(ref count);  // Increment the count atomically.

                        // Each update carries the request id, so every message in the stream can
                        // be tied to this search operation.
                        return MapToStructuralUpdateMessage(item, message.id);
                    })
                    .Subscribe(
                        onNext: observer.OnNext,          // Pass the message to the observer.
                        onError: observer.OnError,        // Handle errors.
                        onCompleted: () =>                 // When the search is done:
                        {
                            // The completion message goes out through OnNext before OnCompleted,
                            // so subscribers receive the total as the last item. With no terms or
                            // no users, it still arrives, with a count of 0.
                            observer.OnNext(new SearchOperationCompleteMessage
                            {
                                type = "SearchOperationCompleteMessage",
                                totalCountOfSentUsers = count,
                                searchOperationRequestId = message.id
                            });
                            observer.OnCompleted();
                        }
                    );

                // Return disposable to clean up resources
                return searchDisposable;
            });
        }

        // Maps the FoundADUserAndMatchCriteriaIDList object to StructuralUpdateMessage
        private StructuralUpdateMessage MapToStructuralUpdateMessage(FoundADUserAndMatchCriteriaIDList foundUser, String searchOperationId)
        {
            // Copies each user attribute one to one and adds the group DN and criteria ids of the
            // term that found the user. Because every field is read through foundUser.foundAdUser,
            // that value must be non-null.
            return new StructuralUpdateMessage
            {
                type = "StructuralUpdateMessage",
                searchOperationRequestId = searchOperationId,
                foundAdUser = new FoundAdUserMessagePart
                {
                    distinguishedName = foundUser.foundAdUser.DistinguishedName,
                    baseValue = foundUser.foundAdUser.Base,
                    objectGUID = foundUser.foundAdUser.ObjectGUID,
                    accountIsEnabled = foundUser.foundAdUser.AccountIsEnabled,
                    firstName = foundUser.foundAdUser.FirstName,
                    lastName = foundUser.foundAdUser.LastName,
                    emailAddress = foundUser.foundAdUser.EmailAddress,
                    department = foundUser.foundAdUser.Department,
                    phoneNumber = foundUser.foundAdUser.PhoneNumber,
                    postalCode = foundUser.foundAdUser.PostalCode,
                    prefecture = foundUser.foundAdUser.Prefecture,
                    ward = foundUser.foundAdUser.Ward,
                    address = foundUser.foundAdUser.Address,
                    upn = foundUser.foundAdUser.UPN,
                    samAccountName = foundUser.foundAdUser.SamAccountName
                },
                foundAdGroup = new FoundAdGroupMessagePart
                {
                    dn = foundUser.dn,
                    matchCriteriaIdList = foundUser.matchCriteriaIDList
                }
            };
        }

        // Method to handle search logic and return the results as an observable
        private IObservable<FoundADUserAndMatchCriteriaIDList> ExecuteSearch(SearchOperationRequestMessage message)
        {
            Serilog.Log.Debug("Processing search operation request: id: {id}, host: {hostname}, groupSearchTerms: {@groupSearchTerms}",
                message.id, message.ldapContextParams?.hostname, message.groupSearchTerms);

            // Initialize the LdapSearcher
            var ldapSearcher = new ADTools.LdapSearcher(
                protocol: message.ldapContextParams.protocol,
                server: message.ldapContextParams.hostname,
                port: message.ldapContextParams.port,
                searchBase: message.ldapContextParams.baseProp,
                username: message.ldapContextParams.userDn,
                password: message.ldapContextParams.password
            );

            // Mapping arrays left null in the request become empty lists, so the searcher always
            // receives a list for each of these nine attributes.
            var attributeMappings = new ADTools.LdapAttributesMappings()
            {
                FirstName = message.ldapAttributesMappings.firstName?.ToList() ?? new List<string>(),
                LastName = message.ldapAttributesMappings.lastName?.ToList() ?? new List<string>(),
                EmailAddress = message.ldapAttributesMappings.emailAddress?.ToList() ?? new List<string>(),
                Department = message.ldapAttributesMappings.department?.ToList() ?? new List<string>(),
                PhoneNumber = message.ldapAttributesMappings.phoneNumber?.ToList() ?? new List<string>(),
                PostalCode = message.ldapAttributesMappings.postalCode?.ToList() ?? new List<string>(),
                Prefecture = message.ldapAttributesMappings.prefecture?.ToList() ?? new List<string>(),
                Ward = message.ldapAttributesMappings.ward?.ToList() ?? new List<string>(),
                Address = message.ldapAttributesMappings.address?.ToList() ?? new List<string>(),
            };

            // Create observable for processing each GroupSearchTerm
            var observable = message.groupSearchTerms
                .ToObservable()  // Convert the list to an observable sequence
                .SelectMany(groupSearchTerm =>
                {
                    // Perform the search and return an observable of the found users
                    IObservable<ADTools.FoundAdUser> usersObservable = null;

                    // If we need to search users by static query.
                    if (groupSearchTerm.staticUserSearchQuery != null && groupSearchTerm.staticUserSearchQuery.Length > 0)
                    {
                        // A non-empty static query takes precedence over the group DN. A null or
                        // empty query falls back to listing the members of groupSearchTerm.dn.
                        // Both paths request a page size of 1000.
                        usersObservable = ldapSearcher.SearchUsersByStaticQuery(
                            staticQuery: groupSearchTerm.staticUserSearchQuery,
                            mappings: attributeMappings,
                            pageSize: 1000
                        );
                    }
                    else
                    {
                        // No cap on the users found: LdapSearcher only logs pageSize and pages by 500.
                        usersObservable = ldapSearcher.SearchUsersInGroup(
                            groupDN: groupSearchTerm.dn,
                            mappings: attributeMappings,
                            pageSize: 1000
                        );
                    }

                    // Map result to the observable of FoundADUserAndMatchCriteriaIDList
                    return usersObservable.Select(foundUser =>
                    {
                        // Process the actual search results for the current groupSearchTerm
                        Serilog.Log.Debug("Found user: {@foundAdUser}, DN: {@dn}", foundUser, groupSearchTerm.dn);
                        
                        // The term's dn is attached even when users came from a static query, so
                        // each result stays linked to the term that asked for it.
                        return new FoundADUserAndMatchCriteriaIDList
                        {
                            foundAdUser = foundUser,
                            dn = groupSearchTerm.dn,
                            matchCriteriaIDList = groupSearchTerm.matchCriteriaIdList
                        };
                    });
                },
                    (term, foundUser) => foundUser
                );

            // SelectMany merges the per-term searches, so users from different terms may
            // interleave. A user matched by two terms is emitted twice, once with each term's DN
            // and criteria ids. The result selector returns the inner user unchanged.
            return observable;
        }
    }
}
