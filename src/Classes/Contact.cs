using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Bravibex.Classes
{
    /// <summary>
    /// One entry of the contact list that FormContact shows and edits. A negative ID marks a
    /// contact that is not in the list yet.
    /// </summary>
    public class Contact
    {
        public int ID { get; set; } = -1;
        public string Title { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string EMail { get; set; } = "";
        public string PhoneHome { get; set; } = "";
        public string PhoneBusiness { get; set; } = "";
        public string PhoneMobile { get; set; } = "";
        public string Street { get; set; } = "";
        public string City { get; set; } = "";
        public string State { get; set; } = "";
        public string ZIP { get; set; } = "";
        public string Country { get; set; } = "";
        public string Notes { get; set; } = "";

        public static void Copy(Contact source, Contact target)
        {
            foreach (var property in typeof(Contact).GetProperties())
            {
                property.SetValue(target, property.GetValue(source));
            }
        }

        /// <summary>
        /// Writes the list as indented JSON, replacing the file.
        /// </summary>
        public static void Save(List<Contact> contacts, string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(contacts, Formatting.Indented));
        }
    }
}
