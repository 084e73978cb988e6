/*
 * Edits one contact within a shared contact list and saves the list to a file. The ID combo lists
 * each contact as a four-digit ID plus an "Add new contact" entry. Picking an ID fills the other
 * controls from that contact, while picking text that matches no ID calls AddNewID to append a
 * contact with a fresh ID. The other combos suggest each distinct value already used in the list.
 * OK writes the controls back into the selected contact, drops contacts whose names are both empty
 * and saves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Bravibex.Classes;

using Application = System.Windows.Forms.Application;

namespace Bravibex.Forms
{
    public partial class FormContact : Form
    {
        /// <summary>
        /// Never null after the constructor; on load and on OK it may be paired with the list entry
        /// of the same ID through Contact.Copy.
        /// </summary>
        private Contact contact;
        /// <summary>
        /// The caller's list itself, so contacts appended here or removed on OK change it.
        /// </summary>
        private List<Contact> contacts;
        private string path;

        public FormContact(List<Contact> contacts, Contact contact, string path)
        {
            InitializeComponent();
            this.contact = contact ?? new Contact();
            this.contacts = contacts;
            this.path = path;
        }

        /// <summary>
        /// Skips IDs already listed. The combo is sorted, so items sit by their text, not by the
        /// order they were added.
        /// </summary>
        private void AddID(string id)
        {
            if (!comboBoxContactID.Items.Contains(id))
            {
                comboBoxContactID.Items.Add(id);
            }
        }

        /// <summary>
        /// These Add helpers build each suggestion list without duplicates. ComboBox item
        /// collections reject null, so every field must be a non-null string.
        /// </summary>
        private void AddTitle(string title)
        {
            if (!comboBoxTitle.Items.Contains(title))
            {
                comboBoxTitle.Items.Add(title);
            }
        }

        private void AddFirstName(string firstName)
        {
            if (!comboBoxFirstName.Items.Contains(firstName))
            {
                comboBoxFirstName.Items.Add(firstName);
            }
        }

        private void AddLastName(string lastName)
        {
            if (!comboBoxLastName.Items.Contains(lastName))
            {
                comboBoxLastName.Items.Add(lastName);
            }
        }

        private void AddEmail(string email)
        {
            if (!comboBoxEMail.Items.Contains(email))
            {
                comboBoxEMail.Items.Add(email);
            }
        }

        private void AddPhoneHome(string phoneHome)
        {
            if (!comboBoxPhoneHome.Items.Contains(phoneHome))
            {
                comboBoxPhoneHome.Items.Add(phoneHome);
            }
        }

        private void AddPhoneBusiness(string phoneBusiness)
        {
            if (!comboBoxPhoneBusiness.Items.Contains(phoneBusiness))
            {
                comboBoxPhoneBusiness.Items.Add(phoneBusiness);
            }
        }

        private void AddPhoneMobile(string phoneMobile)
        {
            if (!comboBoxPhoneMobile.Items.Contains(phoneMobile))
            {
                comboBoxPhoneMobile.Items.Add(phoneMobile);
            }
        }

        private void AddStreet(string street)
        {
            if (!comboBoxStreet.Items.Contains(street))
            {
                comboBoxStreet.Items.Add(street);
            }
        }

        private void AddCity(string city)
        {
            if (!comboBoxCity.Items.Contains(city))
            {
                comboBoxCity.Items.Add(city);
            }
        }

        private void AddState(string state)
        {
            if (!comboBoxState.Items.Contains(state))
            {
                comboBoxState.Items.Add(state);
            }
        }

        private void AddZIP(string zip)
        {
            if (!comboBoxZIP.Items.Contains(zip))
            {
                comboBoxZIP.Items.Add(zip);
            }
        }

        private void AddCountry(string country)
        {
            if (!comboBoxCountry.Items.Contains(country))
            {
                comboBoxCountry.Items.Add(country);
            }
        }

        /// <summary>
        /// Takes the lowest free ID. With IDs {0, 1, 3}, the range 0..2 minus the IDs leaves {2},
        /// so the ID is 2. With {0, 1, 2} none is free, so it is max + 1 = 3. An empty list gives
        /// 0.
        /// </summary>
        private Contact AddNewID(Contact contact = null)
        {
            List<int> ids = new List<int>();
            int id;
            if (contacts.Count > 0)
            {
                foreach(var c in contacts)
                {
                    ids.Add(c.ID);
                }
                id = ids.Max() + 1;
                var freeIds = Enumerable.Range(0, ids.Max()).Except(ids);
                if (freeIds.Count() > 0)
                {
                    id = freeIds.Min();
                }
            }
            else
            {
                id = 0;
            }

            if (contact == null)
            {
                contact = new Contact() {ID = id};
            }
            else
            {
                contact.ID = id;
            }
            // The contact must be in the list before it is selected, because the
            // SelectedIndexChanged handler finds it by the combo text and would call AddNewID
            // again if nothing matched.
            contacts.Add(contact);
            comboBoxContactID.Items.Add(id.ToString("0000"));
            // IndexOf is needed because the sorted combo need not place the new item last.
            comboBoxContactID.SelectedIndex = comboBoxContactID.Items.IndexOf(id.ToString("0000"));

            Update(contact);

            return contact;
        }



        /// <summary>
        /// Writes every field of contact into the controls, with the ID in four-digit form.
        /// </summary>
        private void Update(Contact contact)
        {
            comboBoxContactID.Text = contact.ID.ToString("0000");
            comboBoxTitle.Text = contact.Title;
            comboBoxFirstName.Text = contact.FirstName;
            comboBoxLastName.Text = contact.LastName;
            comboBoxEMail.Text = contact.EMail;
            comboBoxPhoneHome.Text = contact.PhoneHome;
            comboBoxPhoneBusiness.Text = contact.PhoneBusiness;
            comboBoxPhoneMobile.Text = contact.PhoneMobile;
            comboBoxStreet.Text = contact.Street;
            comboBoxCity.Text = contact.City;
            comboBoxState.Text = contact.State;
            comboBoxZIP.Text = contact.ZIP;
            comboBoxCountry.Text = contact.Country;
            RichTextBoxNotes.Text = contact.Notes;
        }

        private void FormContact_Load(object sender, EventArgs e)
        {
            // A contact with ID 0 or above is appended if no list entry has its ID; otherwise it
            // is paired with that entry via Contact.Copy. A negative ID gets a freshly numbered
            // contact from AddNewID instead.
            if (contact != null && contact.ID >= 0)
            {
                if (!contacts.Any(x => x.ID == contact.ID))
                {
                    contacts.Add(contact);
                }
                else
                {
                    Contact.Copy(contacts.Find(x => x.ID == contact.ID), contact);
                }

                Update(contact);
            }
            else
            {
                Contact.Copy(AddNewID(), contact);
            }
            

            // Runs after the branch above, so a contact appended there is included in the
            // suggestions.
            foreach (var c in contacts)
            {
                AddID(c.ID.ToString("0000"));
                AddTitle(c.Title);
                AddFirstName(c.FirstName);
                AddLastName(c.LastName);
                AddEmail(c.EMail);
                AddPhoneHome(c.PhoneHome);
                AddPhoneBusiness(c.PhoneBusiness);
                AddPhoneMobile(c.PhoneMobile);
                AddStreet(c.Street);
                AddCity(c.City);
                AddState(c.State);
                AddZIP(c.ZIP);
                AddCountry(c.Country);
            }
            // This entry matches no contact ID, so selecting it makes the handler create a new
            // contact.
            AddID("Add new contact");
            comboBoxContactID.SelectedIndex = comboBoxContactID.Items.IndexOf(contact.ID.ToString("0000"));

            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }

        private void ComboBoxContactID_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Matches by text, so ID 7 is compared as "0007".
            Contact contact = contacts.Find(x => x.ID.ToString("0000") == comboBoxContactID.Text);

            if (contact != null)
            {
                comboBoxTitle.Text = contact.Title;
                comboBoxFirstName.Text = contact.FirstName;
                comboBoxLastName.Text = contact.LastName;
                comboBoxEMail.Text = contact.EMail;
                comboBoxPhoneHome.Text = contact.PhoneHome;
                comboBoxPhoneBusiness.Text = contact.PhoneBusiness;
                comboBoxPhoneMobile.Text = contact.PhoneMobile;
                comboBoxStreet.Text = contact.Street;
                comboBoxCity.Text = contact.City;
                comboBoxState.Text = contact.State;
                comboBoxZIP.Text = contact.ZIP;
                comboBoxCountry.Text = contact.Country;
                RichTextBoxNotes.Text = contact.Notes;
            }
            else
            {
                // With no match, as for "Add new contact", AddNewID appends a new contact and
                // selects it. That runs this handler again, and this time it finds the contact.
                AddNewID();
            }
        }

        private void ButtonOK_Click(object sender, EventArgs e)
        {
            // If the combo text matches no ID, nothing is written or saved.
            var selectedContact = contacts.Find(x => x.ID.ToString("0000") == comboBoxContactID.Text);

            if (selectedContact != null)
            {
                selectedContact.Title = comboBoxTitle.Text;
                selectedContact.FirstName = comboBoxFirstName.Text;
                selectedContact.LastName = comboBoxLastName.Text;
                selectedContact.EMail = comboBoxEMail.Text;
                selectedContact.PhoneHome = comboBoxPhoneHome.Text;
                selectedContact.PhoneBusiness = comboBoxPhoneBusiness.Text;
                selectedContact.PhoneMobile = comboBoxPhoneMobile.Text;
                selectedContact.Street = comboBoxStreet.Text;
                selectedContact.City = comboBoxCity.Text;
                selectedContact.State = comboBoxState.Text;
                selectedContact.ZIP = comboBoxZIP.Text;
                selectedContact.Country = comboBoxCountry.Text;
                selectedContact.Notes = RichTextBoxNotes.Text;

                Contact.Copy(selectedContact, contact);
                // Names that are both exactly empty give ID -1, the negative value that
                // FormContact_Load answers by creating a new contact. Whitespace-only names do not
                // count as empty.
                if (contact.FirstName == "" && contact.LastName == "")
                {
                    contact.ID = -1;
                }

                // Iterates over a ToList copy because removing from the list while enumerating it
                // would throw.
                foreach (var c in contacts.ToList())
                {
                    if (c.FirstName == "" && c.LastName == "")
                    {
                        contacts.Remove(c);
                    }
                }

                // Saves the whole list, not only the edited contact.
                Contact.Save(contacts, path);
            }
        }
    }
}
