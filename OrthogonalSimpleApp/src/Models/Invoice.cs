/*
 * Plain data model: an Invoice holds header strings and a list of InvoiceItem lines, each pairing
 * an Item with a quantity.
 */
using System.Collections.Generic;

namespace OrthogonalSimpleApp.Models
{
    public class Invoice 
    {
        public string InvoiceNumber { get; set; }
        public string CustomerName { get; set; }
        public List<InvoiceItem> items { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Left out of InvoicePrimaryAspect's field maps.
        /// </summary>
        public string NotInPrimaryAspect { get; set; }
    }

    /// <summary>
    /// child
    /// </summary>
    public class InvoiceItem
    {
        public Item item { get; set; }
        /// <summary>
        /// InvoiceMaxValItemPriceAspectBinder takes the maximum of this value.
        /// </summary>
        public double Qty { get; set; }
    }
    public class Item
    {
        public int ArticleId { get; set; }
        public string Description { get; set; }
    }
}
