/*
 * Drives the client library once against a cloud named on the command line. It checks health, then
 * signs in or signs up, then lets the user describe a target in a dialog. It then asks for replies
 * to the given chat text, polishes the first reply and offers a CDK dialog. Each numbered step
 * after the first runs through Step, so a cloud error ends only that step. Later steps read the
 * target and reply that earlier lambdas left in captured locals, which stay null when a step
 * failed or its dialog was cancelled.
 */
using System;
using System.Windows.Forms;
using NormeRo;

namespace NormeRo.Example
{
    /// <summary>
    /// Runs the library against a cloud: NormeRo.Example.exe baseUrl username password "chat text".
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The Windows Forms dialogs shown below need a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: NormeRo.Example.exe <baseUrl> <username> <password> <chat text>");
                // Exit code 2 marks a usage error; 0 is returned once every step has run, whether
                // or not some of them failed.
                return 2;
            }
            var client = new AlvitixApiClient(args[0], null);
            var palette = new AlvitixThemePalette();

            string version;
            bool healthy = client.CheckHealth(out version);
            Console.WriteLine("1. health: " + healthy + ", version " + version);

            Step("2", () =>
            {
                AuthSessionResult session;
                try
                {
                    session = client.Login(args[1], args[2]);
                }
                catch (AlvitixApiException ex)
                {
                    // Any refusal falls through to registering, so a taken name with a wrong
                    // password fails a second time here and Step prints that second message.
                    Console.WriteLine("2. login refused (" + ex.Message + "), registering");
                    session = client.Register(args[1], args[2], null);
                }
                Console.WriteLine("2. user #" + session.User.Id + " " + session.User.Nickname
                    + ", quota " + session.User.QuotaBalance + ", VIP " + session.User.IsVipActive);
            });

            TargetItem target = null;
            Step("3", () =>
            {
                // The dialog opens with mode chase_female and stage daily preselected; cancelling
                // it leaves target null for the later steps.
                using (var dialog = new NewTargetDialog(palette, "chase_female", "daily"))
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        target = client.CreateTarget(dialog.TargetName, dialog.TargetMode, dialog.TargetStage,
                            dialog.TargetTags, dialog.AvoidNotes, "");
                        Console.WriteLine("3. target #" + target.Id + " " + target.Name + " (" + target.Mode + ", "
                            + target.Stage + ", tags " + string.Join("/", target.Tags) + ")");
                    }
                }
            });

            AiReplyResult reply = null;
            Step("4", () =>
            {
                // With no target chosen, id 0 and a null name are sent in place of a target.
                reply = client.GenerateReply(null, args[3], target == null ? 0 : target.Id,
                    target == null ? null : target.Name, null, null, null, 0);
                PrintReplies("4", reply);
            });

            Step("5", () =>
            {
                // Runs only when step 4 produced at least one card; the first card's text becomes
                // the draft to polish.
                if (reply != null && reply.Replies.Count > 0)
                {
                    PrintReplies("5", client.PolishDraft(reply.Replies[0].Text, target == null ? 0 : target.Id, null, null));
                }
            });

            Step("6", () =>
            {
                using (var dialog = new RedeemCdkDialog(palette))
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        string planLabel;
                        // The returned profile is dropped; only the plan label is printed.
                        client.RedeemCdk(dialog.Code, out planLabel);
                        Console.WriteLine("6. plan: " + planLabel);
                    }
                }
            });
            return 0;
        }

        private static void PrintReplies(string number, AiReplyResult result)
        {
            foreach (ReplyCard card in result.Replies)
            {
                Console.WriteLine(number + ". [" + card.Tag + "] " + card.Text);
            }
            Console.WriteLine(number + ". subtext: " + result.Subtext);
        }

        /// <summary>Runs one step; a cloud error is printed as its message and the next step goes on.</summary>
        private static void Step(string number, Action step)
        {
            try
            {
                // Only AlvitixApiException is caught; any other exception leaves Main.
                step();
            }
            catch (AlvitixApiException ex)
            {
                Console.WriteLine(number + ". " + ex.Message);
            }
        }
    }
}
