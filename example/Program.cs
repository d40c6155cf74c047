// README's example: sends a mail from one seeded mailbox of the Graph stand-in to another and
// lists the recipient's Inbox. Start it with: bash stubs/graph-standin.sh dotnet run --project example
using ALVOVIA.EmailCore.Domain;
using ALVOVIA.MicrosoftGraph.Email;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;

var settings = new EmailSetting
{
    AppID = "5f0c6f7e-3c2b-4f8e-9d1a-2b7c9e4a1d30",
    AppSecret = "stand-in-secret",
    TenantID = "contoso",
    DefaultEmailIDorUserID = "adele@contoso.test",
    Emails = new List<EmailSettingMailbox>
    {
        new EmailSettingMailbox { FromType = "support", EmailIDorUserID = "megan@contoso.test", SaveToSentItem = true }
    }
};
// Both URLs are set in the initializer, before any operation, because GetClient builds its Graph
// and MSAL clients once, on the first call, from the values at that time.
var client = new OfficeEmailClient(NullLogger<OfficeEmailClient>.Instance, settings)
{
    GraphUrl = "https://localhost:7443/v1.0",
    LoginUrl = "https://localhost:7443"
};

var sent = client.SendMail(new EmailMessageBase
{
    FromType = "support",
    ToEmailIDs = new List<string> { "adele@contoso.test" },
    Subject = "Your ticket",
    Body = "We are on it."
});
Console.WriteLine(sent.IsSuccess ? "Sent from megan@contoso.test to adele@contoso.test." : sent.ErrorMsg);

var inbox = client.GetMessages(new EmailMessagesInput { EmailID = "adele@contoso.test", FolderId = "inbox", PageSize = 10 });
// Both operations report failure through IsSuccess and ErrorMsg instead of throwing, so Result is
// read only after this check.
if (!inbox.IsSuccess)
    Console.WriteLine(inbox.ErrorMsg);
else
    foreach (var message in inbox.Result.Messages)
        Console.WriteLine($"Inbox of adele@contoso.test: \"{message.Subject}\" from {message.From?.Address}, received {message.ReceivedDateTime}");
