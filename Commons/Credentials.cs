/*
 * Groups Host, VHost, Username and Password into one immutable record with value equality.
 */
using System.Runtime.CompilerServices;
using System.Security;

namespace Commons
{
    public record Credentials(string Host, string VHost, string Username, string Password);
}
