/*
 * Primary aspect for Invoice that maps three properties: InvoiceNumber as exact and CustomerName
 * as keyword, both stored with vectors, and Notes as tokenized, neither stored nor vectored; items
 * and NotInPrimaryAspect stay unmapped.
 */
using OrthogonalSimpleApp.Models;
using Orthogonal.Aspect;
using Orthogonal.Aspect.Enums;
namespace OrthogonalSimpleApp.Aspects
{
    public class InvoicePrimaryAspect:PrimaryAspectMap<Invoice>
    {
        public InvoicePrimaryAspect()
        {
            AddAspectFieldMap(x => x.InvoiceNumber, FieldIndexHandling.Exact, FieldStoreHandling.YES, FieldUseVector.YES);
            AddAspectFieldMap(x => x.CustomerName, FieldIndexHandling.Keyword, FieldStoreHandling.YES, FieldUseVector.YES);
            AddAspectFieldMap(x => x.Notes, FieldIndexHandling.Tokenized, FieldStoreHandling.NO, FieldUseVector.NO);
        }
    }
   
}
