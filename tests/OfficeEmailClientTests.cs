using ALVOVIA.EmailCore.Domain;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static ALVOVIA.MicrosoftGraph.Email.Tests.StandInClient;

namespace ALVOVIA.MicrosoftGraph.Email.Tests
{
    public class OfficeEmailClientTests
    {
        private readonly StandInClient _client = new StandInClient();

        [Theory]
        [InlineData(null, "Inbox")]
        [InlineData("sentitems", "sentitems")]
        public void MessageSubsription_watches_the_users_folder_when_the_notification_url_answers_the_validation(string mailFolderId, string watched)
        {
            // The listener answers the subscription's validation request by echoing its
            // validationToken as plain text, and the subscription is only created once that answer
            // arrives. GetContextAsync runs a single time, so only the first request gets a reply,
            // and the listener stops when the test ends.
            using var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:7444/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                // A request that carries no validationToken gets an empty body.
                var token = Encoding.UTF8.GetBytes(context.Request.QueryString["validationToken"] ?? "");
                context.Response.ContentType = "text/plain";
                await context.Response.OutputStream.WriteAsync(token);
                context.Response.Close();
            });

            // The same value is passed to SubscriptionResource afterwards to look up what was
            // subscribed under it.
            var uniqueID = Tag();
            var output = _client.MessageSubsription(new SubsriptionInput
            {
                NotificationUrl = "http://localhost:7444/",
                ExpiryInMinutes = 60,
                SubscriptionType = SubscriptionTypes.Created,
                UniqueID = uniqueID,
                EmailID = Adele,
                MailFolderId = mailFolderId
            });

            Assert.True(output.IsSuccess, output.ErrorMsg);
            // A null MailFolderId becomes the Inbox, while a given id such as "sentitems" goes
            // into the resource path unchanged.
            Assert.Equal($"users/{Adele}/mailFolders('{watched}')/messages", _client.SubscriptionResource(uniqueID));
        }

        [Fact]
        public void GetContacts_gives_one_entry_per_contact_address()
        {
            var output = _client.GetContacts(new EmailContactInput { EmailID = Adele });

            Assert.True(output.IsSuccess, output.ErrorMsg);
            // The seeded contact has two addresses, so the result holds two entries for that one
            // contact, in this order.
            Assert.Equal(["ben@fabrikam.test", "ben.ruiz@home.test"], output.Result.Select(c => c.EmailID));
        }

        [Fact]
        public void GetUsers_leaves_out_users_without_mail()
        {
            var output = _client.GetUsers();

            Assert.True(output.IsSuccess, output.ErrorMsg);
            // Seeded users without a mail address have no mailbox, so only these three are
            // expected, in seed order.
            Assert.Equal([Adele, Megan, Alex], output.Result.Select(u => u.EmailID));
        }

        [Fact]
        public void SendMail_delivers_a_new_mail_from_the_sender()
        {
            var subject = Tag();

            var output = _client.SendMail(new EmailMessageBase { FromEmailID = Megan, ToEmailIDs = [Alex], Subject = subject, Body = "hello" });

            Assert.True(output.IsSuccess, output.ErrorMsg);
            // Single() requires exactly one delivered copy in the recipient's mailbox, and the
            // From check shows the sender came from FromEmailID.
            Assert.Equal(Megan, _client.Find(Alex, subject).Single().From.Address);
        }

        [Fact]
        public void SendMail_uploads_files_of_3_MB_and_more_after_the_embedded_ones()
        {
            var subject = Tag();
            // The i % 251 pattern repeats every 251 bytes, which does not line up with
            // power-of-two offsets. A slice stored at the wrong offset therefore changes the
            // bytes, and the comparison at the end catches it.
            var large = Enumerable.Range(0, 5 * 1048576).Select(i => (byte)(i % 251)).ToArray();

            var output = _client.SendMail(new EmailMessageBase
            {
                FromEmailID = Megan,
                ToEmailIDs = [Alex],
                Subject = subject,
                Attachments =
                [
                    new EmailAttachmentItem { FileName = "large.bin", Data = large },
                    new EmailAttachmentItem { FileName = "edge.bin", Data = new byte[3 * 1048576] },
                    new EmailAttachmentItem { FileName = "small.txt", Data = new byte[10] }
                ]
            });

            Assert.True(output.IsSuccess, output.ErrorMsg);
            var attachments = _client.Attachments(Alex, _client.Find(Alex, subject).Single().Id);
            // The embedded 10-byte file comes first, then the uploaded files in the order given,
            // so index 1 is the 5 MiB file.
            Assert.Equal([10, 5 * 1048576, 3 * 1048576], attachments.Select(a => a.Size.Value));
            Assert.Equal(large, attachments[1].ContentBytes);
        }

        [Theory]
        [InlineData(MessageTypes.Reply, "RE: ", true, false)]
        [InlineData(MessageTypes.ReplyAll, "RE: ", true, true)]
        [InlineData(MessageTypes.Forward, "FW: ", false, true)]
        public void SendMail_answers_the_message_named_by_RelativeId(MessageTypes type, string prefix, bool toMegan, bool toAdele)
        {
            var subject = Tag();
            // Megan and Adele both already hold this original under the bare subject, so the later
            // lookups add the prefix to count only the response.
            _client.SendMail(new EmailMessageBase { FromEmailID = Megan, ToEmailIDs = [Alex], CcEmailIDs = [Adele], Subject = subject });
            var original = _client.Find(Alex, subject).Single();

            var output = _client.SendMail(new EmailMessageBase
            {
                MessageType = type,
                RelativeId = original.Id,
                FromEmailID = Alex,
                ToEmailIDs = type == MessageTypes.Forward ? [Adele] : null,
                Body = "noted"
            });

            Assert.True(output.IsSuccess, output.ErrorMsg);
            // Count == 1 checks that exactly one response arrived, not merely that some message
            // with that subject exists.
            Assert.Equal((toMegan, toAdele), (_client.Find(Megan, prefix + subject).Count == 1, _client.Find(Adele, prefix + subject).Count == 1));
        }

        [Fact]
        public void CreateDraft_creates_a_draft_then_updates_it_by_Id()
        {
            // With no FromEmailID, the draft goes to the default sender's mailbox (Adele, per the
            // sender test below). The update then names that mailbox, because that is where the
            // draft lives.
            var created = _client.CreateDraft(new EmailMessageBase { Subject = "first", ToEmailIDs = [Alex] });
            // Passing Id makes CreateDraft change the existing draft instead of creating another
            // one.
            var updated = _client.CreateDraft(new EmailMessageBase { Id = created.Result, FromEmailID = Adele, Subject = "second" });

            Assert.True(updated.IsSuccess, updated.ErrorMsg);
            var draft = _client.GetMessage(new EmailMessageInput { EmailID = Adele, Id = created.Result }).Result;
            Assert.Equal(("second", true), (draft.Subject, draft.IsDraft));
        }

        [Fact]
        public void GetMessage_maps_the_message_that_was_sent()
        {
            var subject = Tag();
            // The recipient's copy is read back, so besides the body, HTML flag and importance, it
            // must come back unread.
            _client.SendMail(new EmailMessageBase { FromEmailID = Megan, ToEmailIDs = [Alex], Subject = subject, Body = "<b>hi</b>", IsHtml = true, Importance = Importances.High });

            var output = _client.GetMessage(new EmailMessageInput { EmailID = Alex, Id = _client.Find(Alex, subject).Single().Id });

            Assert.True(output.IsSuccess, output.ErrorMsg);
            var message = output.Result;
            Assert.Equal((Megan, Alex, "<b>hi</b>", true, Importances.High, false),
                (message.From.Address, message.ToRecipients.Single().Address, message.Body, message.IsHtml, message.Importance, message.IsRead));
        }

        [Fact]
        public void GetMessages_filters_by_each_kind_of_search()
        {
            // The tag goes into both the subject and the extended property. Search() adds a
            // StartsWith-tag subject condition to every query, so only these two messages can
            // match.
            var tag = Tag();
            _client.SendMail(new EmailMessageBase
            {
                FromEmailID = Megan, ToEmailIDs = [Alex], Subject = tag + " alpha", Body = "first", ExtendedProperty = tag,
                Attachments = [new EmailAttachmentItem { FileName = "a.txt", Data = new byte[1] }]
            });
            _client.SendMail(new EmailMessageBase { FromEmailID = Adele, ToEmailIDs = [Alex, Megan], Subject = tag + " beta", Body = "second" });
            string[] Search(EmailQueryBulider search)
            {
                search.Subject = new EmailTextQueryBulider { Type = EmailTextQueryTypes.StartsWith, SearchValue = tag };
                var output = _client.GetMessages(new EmailMessagesInput { EmailID = Alex, PageSize = 10, Search = search });
                Assert.True(output.IsSuccess, output.ErrorMsg);
                // Stripping the tag and sorting the names makes the comparison independent of the
                // order results arrive in.
                return output.Result.Messages.Select(m => m.Subject.Replace(tag + " ", "")).OrderBy(s => s).ToArray();
            }
            EmailDateQueryBulider Bound(DateTime date, EmailDateQueryTypes type, bool includeTime = false) =>
                new EmailDateQueryBulider { Date = date, Type = type, IncludeTime = includeTime };

            // The stored body is "first", so matching "FIRST" shows that Contains ignores case.
            Assert.Equal(["alpha"], Search(new EmailQueryBulider { Body = new EmailTextQueryBulider { Type = EmailTextQueryTypes.Contains, SearchValue = "FIRST" } }));
            Assert.Equal(["beta"], Search(new EmailQueryBulider { HasAttachments = new EmailBoolQueryBulider { SearchValue = false } }));
            Assert.Equal(["beta"], Search(new EmailQueryBulider { From = new EmailTextQueryBulider { Type = EmailTextQueryTypes.Equal, SearchValue = Adele } }));
            // Beta was sent to Alex and Megan, and the search runs over Alex's mailbox, so only
            // beta matches.
            Assert.Equal(["beta"], Search(new EmailQueryBulider { To = new EmailTextQueryBulider { Type = EmailTextQueryTypes.Equal, SearchValue = Megan } }));
            Assert.Equal(["alpha"], Search(new EmailQueryBulider { ExtendedProperty = new EmailExtendedQueryBulider { Type = EmailExtendedQueryTypes.Equal, SearchValue = tag } }));
            // Both messages were received moments ago, inside the window of one day before to one
            // day after.
            Assert.Equal(["alpha", "beta"], Search(new EmailQueryBulider { ReceivedDateTime = new EmailDateRangeQueryBulider
            {
                From = Bound(DateTime.UtcNow.AddDays(-1), EmailDateQueryTypes.GreaterThanOrEqualTo),
                To = Bound(DateTime.UtcNow.AddDays(1), EmailDateQueryTypes.LessThan)
            } }));
            // Both messages were sent just now, so with the time included none falls before an
            // hour ago.
            Assert.Empty(Search(new EmailQueryBulider { SentDate = new EmailDateRangeQueryBulider { To = Bound(DateTime.UtcNow.AddHours(-1), EmailDateQueryTypes.LessThan, true) } }));

            var selected = _client.GetMessages(new EmailMessagesInput
            {
                EmailID = Alex, PageSize = 10,
                Search = new EmailQueryBulider { Subject = new EmailTextQueryBulider { Type = EmailTextQueryTypes.Equal, SearchValue = tag + " alpha" } },
                DisplayProperties = new EmailDisplayProperties { Subject = true, ExtendedProperties = true }
            }).Result.Messages.Single();
            // Only Subject and ExtendedProperties are displayed, so the extended property comes
            // back filled and the unselected Body comes back null.
            Assert.Equal((tag, (string)null), (selected.ExtendedProperty, selected.Body));
        }

        [Fact]
        public void GetMessages_reports_MorePages_until_the_last_page()
        {
            var subject = Tag();
            // These three drafts land in the default sender's Drafts folder, the folder that
            // Page() reads.
            for (var i = 0; i < 3; i++)
                _client.CreateDraft(new EmailMessageBase { Subject = subject });
            EmailMessagePage Page(int skip) => _client.GetMessages(new EmailMessagesInput
            {
                EmailID = Adele, FolderId = "drafts", PageSize = 2, SkipCount = skip,
                Search = new EmailQueryBulider { Subject = new EmailTextQueryBulider { Type = EmailTextQueryTypes.Equal, SearchValue = subject } }
            }).Result;

            // With PageSize 2, skip 0 gives two messages and 0 + 2 < 3, so another page remains.
            // Skip 2 gives the last message and 2 + 2 is not below 3, so MorePages turns false.
            Assert.Equal((true, 2), (Page(0).MorePages, Page(0).Messages.Count));
            Assert.Equal((false, 1), (Page(2).MorePages, Page(2).Messages.Count));
        }

        [Fact]
        public void GetAttachment_reads_the_attachment_metadata()
        {
            var draft = _client.CreateDraft(new EmailMessageBase { Subject = "report", Attachments = [new EmailAttachmentItem { FileName = "report.pdf", Data = new byte[100] }] });
            var id = _client.Attachments(Adele, draft.Result).Single().Id;

            var output = _client.GetAttachment(new EmailAttachmentInput { EmailID = Adele, MessageId = draft.Result, Id = id });

            Assert.True(output.IsSuccess, output.ErrorMsg);
            // Name is the file name without its extension, and the MIME type follows ".pdf". Size
            // is reported while ContentBytes stays null, because only metadata is read.
            Assert.Equal(("report", "application/pdf", 100, (byte[])null), (output.Result.Name, output.Result.ContentType, output.Result.Size, output.Result.ContentBytes));
        }

        [Fact]
        public void BuildMessage_names_attachments_and_takes_the_MIME_type_from_FileName()
        {
            var draft = _client.CreateDraft(new EmailMessageBase
            {
                Subject = "names",
                Attachments =
                [
                    new EmailAttachmentItem { FileName = "inv.pdf", DisplayName = "Invoice", Data = new byte[1] },
                    new EmailAttachmentItem { FileName = "notes.txt", Data = new byte[1] },
                    new EmailAttachmentItem { FileName = "photo.png", DisplayName = "Cover.jpg", Data = new byte[1] },
                    new EmailAttachmentItem { FileName = "blob.zzz", DisplayName = "blob", Data = new byte[1] },
                    new EmailAttachmentItem { FileName = "empty.txt", Data = new byte[0] }
                ]
            });

            // A DisplayName without an extension gets FileName's extension, and with no
            // DisplayName the name is FileName minus its extension. An extension in DisplayName is
            // kept, but the MIME type always follows FileName. An unknown extension gives
            // application/octet-stream. The empty file yields no attachment, so four entries are
            // expected from five inputs.
            Assert.Equal(
                [("Invoice.pdf", "application/pdf"), ("notes", "text/plain"), ("Cover.jpg", "image/png"), ("blob.zzz", "application/octet-stream")],
                _client.Attachments(Adele, draft.Result).Select(a => (a.Name, a.ContentType)));
        }

        [Fact]
        public void GetFromUserID_takes_FromEmailID_then_the_FromType_mailbox_then_the_default()
        {
            // An explicit FromEmailID wins over FromType, and FromType matches case-insensitively
            // ("SUPPORT" resolves to Megan). "sales" and no sender at all both end up in the
            // mailbox of Adele, the default.
            foreach (var (from, type, mailbox) in new[] { (Alex, "support", Alex), (null, "SUPPORT", Megan), (null, "sales", Adele), (null, null, Adele) })
            {
                var draft = _client.CreateDraft(new EmailMessageBase { FromEmailID = from, FromType = type, Subject = "sender" });
                Assert.True(_client.GetMessage(new EmailMessageInput { EmailID = mailbox, Id = draft.Result }).IsSuccess, $"{from}/{type}");
            }

            // With Settings(null), FromType "sales" no longer resolves. The call does not throw:
            // it returns a failure whose ErrorMsg names ArgumentNullException.
            var none = new StandInClient(Settings(null)).CreateDraft(new EmailMessageBase { FromType = "sales", Subject = "nobody" });

            Assert.False(none.IsSuccess);
            Assert.Contains("ArgumentNullException", none.ErrorMsg);
        }

        [Fact]
        public void CreateFolder_makes_a_hidden_folder_that_GetFolders_lists()
        {
            var name = Tag();

            var output = _client.CreateFolder(new EmailFolderInput { EmailID = Megan, DisplayName = name, IsHidden = true });

            Assert.True(output.IsSuccess, output.ErrorMsg);
            // The folder was created hidden, and GetFolders is expected to list it all the same.
            Assert.Contains(name, _client.GetFolders(new EmailBaseInput { EmailID = Megan }).Result.Select(f => f.DisplayName));
        }

        [Fact]
        public void EditFolderName_renames_the_folder()
        {
            var (name, renamed) = (Tag(), Tag());
            _client.CreateFolder(new EmailFolderInput { EmailID = Megan, DisplayName = name });
            // Tag() makes the name unique in the mailbox, so Single() finds the new folder by name
            // alone.
            var id = _client.GetFolders(new EmailBaseInput { EmailID = Megan }).Result.Single(f => f.DisplayName == name).ID;

            var output = _client.EditFolderName(new UpdateEmailFolderInput { EmailID = Megan, FolderID = id, DisplayName = renamed });

            Assert.True(output.IsSuccess, output.ErrorMsg);
            Assert.Equal(renamed, _client.GetFolders(new EmailBaseInput { EmailID = Megan }).Result.Single(f => f.ID == id).DisplayName);
        }

        [Fact]
        public void DeleteFolder_removes_the_folder_and_reports_Graphs_error_for_an_unknown_one()
        {
            var name = Tag();
            _client.CreateFolder(new EmailFolderInput { EmailID = Megan, DisplayName = name });
            var id = _client.GetFolders(new EmailBaseInput { EmailID = Megan }).Result.Single(f => f.DisplayName == name).ID;

            var deleted = _client.DeleteFolder(new DeleteEmailFolderInput { EmailID = Megan, FolderID = id });
            // Deleting the same id again has no folder left to remove.
            var again = _client.DeleteFolder(new DeleteEmailFolderInput { EmailID = Megan, FolderID = id });

            Assert.True(deleted.IsSuccess, deleted.ErrorMsg);
            Assert.DoesNotContain(id, _client.GetFolders(new EmailBaseInput { EmailID = Megan }).Result.Select(f => f.ID));
            Assert.False(again.IsSuccess);
            // ErrorItemNotFound is the code that Store.NotFound produces.
            Assert.Contains("ErrorItemNotFound", again.ErrorMsg);
        }

        [Fact]
        public void CreateCategory_adds_a_category_that_GetCategories_lists_with_its_color()
        {
            var name = Tag();

            var output = _client.CreateCategory(new EmailCategoryInput { EmailID = Adele, DisplayName = name, Color = EmailCategoryColor.Preset3 });

            Assert.True(output.IsSuccess, output.ErrorMsg);
            // The preset color has to come back unchanged when the categories are listed.
            Assert.Equal(EmailCategoryColor.Preset3, _client.GetCategories(new EmailBaseInput { EmailID = Adele }).Result.Single(c => c.DisplayName == name).Color);
        }
    }
}
