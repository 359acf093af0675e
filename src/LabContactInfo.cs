/*
 * Holds one lab contact as a repository item: name parts, postal and phone details, area and
 * location codes, and a status, with a combined name computed from the name parts on each read.
 */
using System;
using CORE.Repositories;

namespace CysaFen {
    public class LabContactInfo : BaseRepositoryItem {
        /// <summary>
        /// Fixed prefix this item type reports through its base repository class.
        /// </summary>
        public override string Prefix { get { return "LID"; } }

        // PERSON

        public string LastName { get; set; }

        public string FirstName { get; set; }

        public string MiddleName { get; set; }

        [IndexProperty(false)]
        public string Name {
            get {
                // The middle name is added only when non-empty, so Smith, Jane, Ann gives "Smith,
                // Jane Ann" and no middle name gives "Smith, Jane"; a null first or last name
                // concatenates as empty text.
                if (String.IsNullOrEmpty(MiddleName))
                    return (LastName + ", " + FirstName);
                else
                    return (LastName + ", " + FirstName + " " + MiddleName);
            }
        }

        /// <summary>
        /// DisplayName and FullName both return Name, so a change to its format changes all three.
        /// </summary>
        public string DisplayName {
            get {
                return Name;
            }
        }

        public string FullName {
            get {
                return Name;
            }
        }

        public string Title { get; set; }


        // CONTACT

        public string Address { get; set; }

        public string Address2 { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string ZipCode { get; set; }

        public string County { get; set; }

        public string Country { get; set; }

        public string PhoneMain { get; set; }

        public string PhoneSecondary { get; set; }

        public string PhoneFax { get; set; }

        public string Email { get; set; }


        // AREA

        [IndexProperty(false)]
        public string HAICoordinatorID { get; set; }

        public string Program { get; set; }

        public string Department { get; set; }


        [IndexProperty(false)]
        public string Type { get; set; }


        // LOCATION

        [IndexProperty(false)]
        public string CliaNumber { get; set; }

        public string AgencyNumber { get; set; }


        // RECORD

        public PortalStatus InternalStatus { get; set; }
    }
}
