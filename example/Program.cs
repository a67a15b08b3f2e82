using System;
using System.Threading.Tasks;
using Cytenia.SDK;
using Cytenia.SDK.DTOs;

namespace Cytenia.SDK.Example
{
    /// <summary>
    /// Signs in, searches the accounts for the text given and reads each one's password.
    /// Usage: Example &lt;search text&gt; [workspace URL]
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            CyteniaClient client = args.Length > 1 ? new CyteniaClient(args[1]) : new CyteniaClient();
            client.Authenticate();
            Console.WriteLine($"Workspace: {client.Workspace}, authenticated: {client.IsAuthenticated}");

            // The window left a WinForms context on this thread: blocking on awaits that return
            // to it would deadlock, so the calls run on the thread pool.
            SearchAccountsResponse search = Task.Run(() => client.SearchAccounts(args.Length > 0 ? args[0] : "")).Result;
            if (!search.IsSuccess)
            {
                Console.WriteLine(search.ReasonPhrase);
                return;
            }
            foreach (Account account in search.Accounts)
            {
                GetPasswordResponse password = Task.Run(() => client.GetAccountPassword(account.Id)).Result;
                Console.WriteLine($"{account.Id}\t{account.Name}\t{account.Username}\t{account.Provider}\t{account.Status}\t"
                    + (password.IsSuccess ? password.Password : password.ReasonPhrase));
            }
        }
    }
}
