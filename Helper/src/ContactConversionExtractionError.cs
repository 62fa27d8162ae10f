/*
 * Adds no members to ContactProcessingError; the constructor passes the contact ID, error text and
 * both names, each defaulting to empty, to the base.
 */
using System;

namespace Helper
{
    public class ContactConversionExtractionError : ContactProcessingError
    {

        public ContactConversionExtractionError(String contactID = "", String errorInformation = "",
                                String firstName = "", String lastName = "")
            : base(contactID, errorInformation, firstName, lastName)
        {

        }

    }
}
