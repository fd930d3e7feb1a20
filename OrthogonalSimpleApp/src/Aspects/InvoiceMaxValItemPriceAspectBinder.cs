/*
 * Derives an invoice's InvoiceMaxValItem aspect from its items.
 */
using Orthogonal.Aspect;
using OrthogonalSimpleApp.Aspects;
using OrthogonalSimpleApp.Models;
using System.Linq;


namespace OrthogonalSimpleApp.Aspects
{
    public class InvoiceMaxValItemPriceAspectBinder : AspectMapBinder<Invoice, InvoiceMaxValItem>
    {
        public InvoiceMaxValItemPriceAspectBinder()
        {
            // Takes the largest Qty, not a price: Qty 10.2 and 30.2 give 30.2, and an empty items
            // list makes Max throw.
            bindmap = (subject, map) => map.ItemPrice = subject.items.Max(x => x.Qty);
        }

    }
}
