// Stand-in for System.DirectoryServices.AccountManagement.UserPrincipal, which Mono does not have:
// no directory service is queried. Current is the account this process runs as, and its Sid is made
// from the Unix uid in the form that Samba gives Unix users.
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public class UserPrincipal
    {
        [DllImport("libc")]
        private static extern uint getuid();

        public static UserPrincipal Current
        {
            get { return new UserPrincipal(); }
        }

        public SecurityIdentifier Sid
        {
            get { return new SecurityIdentifier("S-1-22-1-" + getuid()); }
        }

        public override string ToString()
        {
            return Environment.UserName;
        }
    }
}
