namespace sysync_csharp
{
    using System;

    class ItemUnparsableException : Exception
    {
        private string message;
        private string contactFirstName;
        private string contactLastName;

        public string ContactLastName
        {
            get { return contactLastName; }
            set { contactLastName = value; }
        }

        public string ContactFirstName
        {
            get { return contactFirstName; }
            set { contactFirstName = value; }
        }

        /// <summary>
        /// 'new' hides Exception.Message, so code holding this object as an Exception reads the
        /// base text, which every constructor sets to the same text.
        /// </summary>
        public new string Message
        {
            get { return message; }
            set { message = value; }
        }

        public ItemUnparsableException()
            : base("The item could not be parsed")
        {
            this.Message = "The item could not be parsed";
        }

        public ItemUnparsableException(string message)
            : base(message)
        {
            this.Message = message;
        }

        public ItemUnparsableException(string message, Exception inner)
            : base(message, inner)
        {
            this.Message = message;
        }
    }
}
