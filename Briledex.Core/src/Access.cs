using System;

namespace Briledex.Core
{
    /// <summary>
    /// Who is an admin here, and why admin mode costs what it does. The answers live in the
    /// Admin module and are handed in through the members below; until it shows up, nobody is an admin.
    /// </summary>
    internal static class Access
    {
        /// <summary>
        /// Both flags are set from outside this class; nothing shown here reads them.
        /// </summary>
        internal static bool AdminInstalled, AdminPays;

        /// <summary>Is this player an admin?</summary>
        internal static bool IsAdmin => Admin();

        /// <summary>The Admin module's answer; until it shows up, nobody.</summary>
        internal static Func<bool> Admin = () => false;

        /// <summary>Why admin mode costs what it does: "so it is set in the admin panel".</summary>
        internal static string AdminPaysWhy = "так настроено в админке";
    }
}
