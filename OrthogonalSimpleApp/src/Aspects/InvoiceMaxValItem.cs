/*
 * Secondary aspect holding one number, ItemPrice, registered in its constructor as indexable, not
 * stored and with a vector.
 */
using Orthogonal.Aspect.Enums;
using Orthogonal.Aspect;

namespace OrthogonalSimpleApp.Aspects
{
    public class InvoiceMaxValItem : AspectMap<InvoiceMaxValItem>
    {
        public double ItemPrice { get; set; }

        public InvoiceMaxValItem()
        {
            AddAspectFieldMap(x => x.ItemPrice, FieldIndexHandling.Indexable, FieldStoreHandling.NO, FieldUseVector.YES);
        }
    }
}
