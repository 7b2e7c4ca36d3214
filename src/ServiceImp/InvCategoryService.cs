/*
 * Stores and reads InvCategory records, keyed by int, through the generic BaseService. It adds no
 * methods of its own, so every operation comes from the base class and the session factory
 * configured by the given path.
 */
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Data;

namespace EInvoice.Core.ServiceImp
{
    /// <summary>
    /// Service business <strcong>InvCategoryService</strcong>
    /// </summary>
    public class InvCategoryService : BaseService<InvCategory, int>, IInvCategoryService
    {
        public InvCategoryService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath) { }

        #region Custom Methods
        #endregion // Custom Methods

        #region Inherited Copy methods
        #endregion // Inherited Copy Methods
    }
}
