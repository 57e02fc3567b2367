// Stand-in for the framework's System.DirectoryServices, with only the members ADTools calls.
// Mono's own System.DirectoryServices cannot run ADTools: NativeObject always throws, every value
// comes back as text (objectGUID too) and TLS is never used. This one does the LDAP work on
// Novell.Directory.Ldap from Debian's libmono-ldap4.0-cil. It is built only when not on Windows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public enum AuthenticationTypes
    {
        Encryption = 2,
        Signing = 64,
    }

    public enum SearchScope
    {
        Subtree = 2,
    }

    public enum ReferralChasingOption
    {
        All = 96,
    }

    public class DirectoryEntry : IDisposable
    {
        readonly string host;
        readonly int port;
        readonly string username;
        readonly string password;
        LdapConnection? connection;

        /// <summary>
        /// path is "LDAP://host:port/base".
        /// </summary>
        public DirectoryEntry(string path, string username, string password)
        {
            string rest = path.Substring(path.IndexOf("://", StringComparison.Ordinal) + 3);
            int slash = rest.IndexOf('/');
            string hostPort = slash < 0 ? rest : rest.Substring(0, slash);
            Base = slash < 0 ? "" : rest.Substring(slash + 1);
            int colon = hostPort.LastIndexOf(':');
            host = colon < 0 ? hostPort : hostPort.Substring(0, colon);
            port = colon < 0 ? LdapConnection.DEFAULT_PORT : int.Parse(hostPort.Substring(colon + 1));
            this.username = username;
            this.password = password;
        }

        public AuthenticationTypes AuthenticationType { get; set; }

        internal string Base { get; }

        /// <summary>
        /// Connects and binds (over TLS with Encryption); throws when either fails.
        /// </summary>
        public object NativeObject => Connection;

        internal LdapConnection Connection
        {
            get
            {
                if (connection == null)
                {
                    var opened = new LdapConnection
                    {
                        SecureSocketLayer = AuthenticationType == AuthenticationTypes.Encryption,
                    };
                    opened.Connect(host, port);
                    ReaderStream.Wrap(opened);
                    try
                    {
                        opened.Bind(username, password);
                    }
                    catch
                    {
                        opened.Disconnect();
                        throw;
                    }
                    connection = opened;
                }
                return connection;
            }
        }

        public void Dispose()
        {
            connection?.Disconnect();
            connection = null;
        }
    }

    public class DirectorySearcher(DirectoryEntry searchRoot) : IDisposable
    {
        public string Filter { get; set; } = "(objectClass=*)";
        public List<string> PropertiesToLoad { get; } = [];
        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;
        public int PageSize { get; set; }
        public ReferralChasingOption ReferralChasing { get; set; }

        /// <summary>
        /// Reads all results at once. Referrals among them are skipped.
        /// </summary>
        public SearchResultCollection FindAll()
        {
            LdapConnection connection = searchRoot.Connection;
            var constraints = new LdapSearchConstraints(connection.SearchConstraints)
            {
                MaxResults = 0,
                BatchSize = PageSize,
            };
            LdapSearchResults found = connection.Search(
                searchRoot.Base,
                (int)SearchScope,
                Filter,
                PropertiesToLoad.Count == 0 ? null : PropertiesToLoad.ToArray(),
                false,
                constraints
            );
            var results = new SearchResultCollection();
            while (found.hasMore())
            {
                try
                {
                    results.Add(new SearchResult(found.next()));
                }
                catch (LdapReferralException)
                {
                }
            }
            return results;
        }

        public void Dispose() { }
    }

    public class SearchResultCollection : List<SearchResult>, IDisposable
    {
        public void Dispose() { }
    }

    public class SearchResult
    {
        internal SearchResult(LdapEntry entry)
        {
            foreach (LdapAttribute attribute in entry.getAttributeSet())
            {
                Properties.Add(
                    attribute.Name,
                    attribute.Name.Equals("objectGUID", StringComparison.OrdinalIgnoreCase)
                        ? [(byte[])(Array)attribute.ByteValue]
                        : attribute.StringValueArray.Cast<object>().ToList()
                );
            }
        }

        public ResultPropertyCollection Properties { get; } = new();
    }

    /// <summary>
    /// Attribute names are not case-sensitive; a missing one gives an empty list.
    /// </summary>
    public class ResultPropertyCollection : Dictionary<string, List<object>>
    {
        public ResultPropertyCollection()
            : base(StringComparer.OrdinalIgnoreCase) { }

        public bool Contains(string propertyName) => ContainsKey(propertyName);

        public new List<object> this[string propertyName] =>
            TryGetValue(propertyName, out var values) ? values : [];
    }

    /// <summary>
    /// Novell's reader thread ends the process when Disconnect disposes its stream under a
    /// pending read: Mono throws an ObjectDisposedException there (with TLS or without), and the
    /// reader catches only IOException. Its input stream is wrapped so that this failure comes as
    /// an IOException.
    /// </summary>
    class ReaderStream(Stream inner) : Stream
    {
        internal static void Wrap(LdapConnection ldapConnection)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            object conn = typeof(LdapConnection).GetField("conn", flags).GetValue(ldapConnection);
            FieldInfo input = conn.GetType().GetField("in_Renamed", flags);
            input.SetValue(conn, new ReaderStream((Stream)input.GetValue(conn)));
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return inner.Read(buffer, offset, count);
            }
            catch (Exception e) when (e is not IOException)
            {
                throw new IOException("connection closed", e);
            }
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush() { }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException();

        public override void Close() => inner.Close();
    }
}
