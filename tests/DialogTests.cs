using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Bravibex.Classes;
using Bravibex.Forms;
using Newtonsoft.Json;
using Xunit;

namespace Bravibex.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// IDs 0, 1 and 3 leave a gap, and the tests expect a new contact to take 2, the lowest
        /// free ID, not 4.
        /// </summary>
        private static List<Contact> Contacts()
        {
            return new List<Contact>
            {
                new Contact { ID = 0, FirstName = "Ann", LastName = "Adams" },
                new Contact { ID = 1, FirstName = "Bob", LastName = "Baker", City = "Bern" },
                new Contact { ID = 3, FirstName = "Cid", LastName = "Cole" }
            };
        }

        private static void Select(FormContact form, string item)
        {
            ComboBox ids = UI.Get<ComboBox>(form, "comboBoxContactID");
            // IndexOf gives -1 for a missing item, which clears the selection instead of throwing.
            ids.SelectedIndex = ids.Items.IndexOf(item);
        }

        [Fact]
        public void ContactFormShowsAddsEditsAndSaves()
        {
            string path = Path.GetTempFileName();
            List<Contact> contacts = Contacts();
            Contact shown = new Contact { ID = 1 };
            FormContact form = new FormContact(contacts, shown, path);
            form.Show();
            // The form fills its fields only after it is shown, so the test pumps messages until
            // they hold Bob's data.
            UI.Pump(() => UI.Get<ComboBox>(form, "comboBoxFirstName").Text == "Bob");
            Assert.Equal("Bern", UI.Get<ComboBox>(form, "comboBoxCity").Text);

            // Choosing this entry adds the new contact to the list at once, before OK. Its ID
            // shows as four digits.
            Select(form, "Add new contact");
            Assert.Equal("0002", UI.Get<ComboBox>(form, "comboBoxContactID").Text);
            Assert.Contains(contacts, x => x.ID == 2);

            Select(form, "0001");
            UI.Get<ComboBox>(form, "comboBoxLastName").Text = "Brown";
            UI.Click(form, "ButtonOK");
            form.Dispose();
            List<Contact> saved = JsonConvert.DeserializeObject<List<Contact>>(File.ReadAllText(path));
            // The added contact 2 has no name, so it is left out of the file.
            Assert.Equal(new[] { 0, 1, 3 }, saved.Select(x => x.ID));
            Assert.Equal("Brown", saved[1].LastName);
            // OK also copies the edit into the Contact object that was passed in.
            Assert.Equal("Brown", shown.LastName);

            Contact emptied = new Contact { ID = 3 };
            form = new FormContact(contacts, emptied, path);
            form.Show();
            UI.Pump(() => UI.Get<ComboBox>(form, "comboBoxFirstName").Text == "Cid");
            UI.Get<ComboBox>(form, "comboBoxFirstName").Text = "";
            UI.Get<ComboBox>(form, "comboBoxLastName").Text = "";
            UI.Click(form, "ButtonOK");
            form.Dispose();
            // Clearing both names deletes the contact: the passed object gets ID -1 and the file
            // loses ID 3.
            Assert.Equal(-1, emptied.ID);
            Assert.Equal(new[] { 0, 1 }, JsonConvert.DeserializeObject<List<Contact>>(File.ReadAllText(path)).Select(x => x.ID));
            File.Delete(path);
        }

        [Fact]
        public void ContactFormWithoutContactStartsANewEntry()
        {
            List<Contact> contacts = Contacts();
            // With no contact passed in, the form must start a new entry at the lowest free ID.
            FormContact form = new FormContact(contacts, null, Path.GetTempFileName());
            form.Show();
            UI.Pump(() => UI.Get<ComboBox>(form, "comboBoxContactID").Text == "0002");
            Assert.Equal("", UI.Get<ComboBox>(form, "comboBoxFirstName").Text);
            form.Dispose();
        }

        [Fact]
        public void ProgressRunsTheFunctionWithItsLinesAndAsksFromTheWorker()
        {
            FormProgress progress = new FormProgress();
            string[] shown = null;
            DialogResult answer = DialogResult.None;
            // The values are captured when the message box appears. This proves the worker's
            // settings reached the controls before the box opened.
            UI.AnswerMessageBox("Yes", text => shown = new[]
            {
                text, progress.Text, UI.Get<Label>(progress, "label").Text, UI.Get<Label>(progress, "labelInfo").Text,
                UI.Get<ProgressBar>(progress, "progressBar").Value.ToString()
            });
            progress.StartProgress(() =>
            {
                progress.HeadLine = "Head";
                progress.Progressline = "Line";
                progress.ProgressInfoLine = "Info";
                progress.Percent = 40;
                answer = progress.ShowMessageBox("Go on?", "Question", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            });
            Assert.Equal(DialogResult.Yes, answer);
            // Percent 40 shows as 4000, so the bar's value is Percent times 100.
            Assert.Equal(new[] { "Go on?", "Head", "Line", "Info", "4000" }, shown);
        }

        [Fact]
        public void ProgressCancelAsksAndSignalsTheToken()
        {
            FormProgress progress = new FormProgress();
            bool cancelled = false;
            // The confirmation that Cancel raises is answered Yes. The token must then be
            // signalled while the function is still running.
            UI.OnShown<FormProgress>(form =>
            {
                UI.AnswerMessageBox("Yes");
                UI.Click(form, "buttonCancel");
            });
            progress.StartProgress(() =>
            {
                // Waits at most 10 seconds, so a missing cancel fails the assertion instead of
                // hanging the run.
                SpinWait.SpinUntil(() => progress.CancelToken.IsCancellationRequested, 10000);
                cancelled = progress.CancelToken.IsCancellationRequested;
            });
            Assert.True(cancelled);
        }

        [Fact]
        public void ProgressRethrowsAFaultOfTheFunction()
        {
            FormProgress progress = new FormProgress();
            // StartProgress must rethrow the function's own exception type and message, not a
            // wrapper.
            InvalidOperationException fault = Assert.Throws<InvalidOperationException>(() =>
                progress.StartProgress(() => throw new InvalidOperationException("broken")));
            Assert.Equal("broken", fault.Message);
        }
    }
}
