using System;

namespace CYRETIX.Service.Data.Tables
{
    /// <summary>
    /// The highest version of a product that a client may install.
    /// </summary>
    public class ProductVersionManagement
    {
        public int ClientGlobalId { get; set; }

        public int ProductId { get; set; }

        public Version Version { get; set; }
    }
}
