using System;

namespace Helper
{
    /// <summary>
    /// Marks a contact from the server that could not be inserted or updated in Outlook.
    /// </summary>
    public class ContactInsertionUpdateError : ContactProcessingError
    {
        public ContactInsertionUpdateError(String contactID = "", String errorInformation = "",
                                String firstName = "", String lastName = "")
            : base(contactID, errorInformation, firstName, lastName)
        {
        }
    }
}
