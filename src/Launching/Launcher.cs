/*
 * Signs and publishes electronic invoices, re-signs replacement invoices in place of existing
 * ones, cancels invoices, and runs a two-step remote flow in which a customer signs a digest.
 * Public entry points take the user and company from an explicit context or from the ambient
 * FXContext. Most of them serialize work per pattern and company through a shared lock table, open
 * a transaction on the pattern's invoice service, sign each invoice with the company key store,
 * persist it, and roll back on failure. Invoice numbers come from a number transaction opened
 * through NoFactory, which is committed or rolled back and then closed in finally. Replacement and
 * adjustment build a new invoice linked to the original, publish it through Launch, and only then
 * mark the original and email the customer.
 */
namespace EInvoice.Core.Launching
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using FX.Data;
    using FX.Core;
    using EInvoice.Core.Domain;
    using System.Security.Cryptography.X509Certificates;
    using EInvoice.Core.IService;
    using System.Configuration;
    using System.Security.Cryptography;
    using System.Threading.Tasks;
    using System.Web;
    using log4net;

    /// <summary>
    /// Process-wide singleton reached through Instance. The lock table and the invoice-name cache
    /// are static, so every caller shares them.
    /// </summary>
    public class Launcher
    {
        /// <summary>
        /// Maps "pattern$companyId" to a lock object. For example, pattern "P1" for company 7 gives
        /// the key "P1$7". Batches for the same pattern and company therefore run one at a time,
        /// while other pairs proceed. Entries are added under a lock on the table itself and are
        /// never removed here.
        /// </summary>
        private static Hashtable LockTable = new Hashtable();

        /// <summary>
        /// Stores signed invoice content. The value that Store returns becomes the invoice's Data.
        /// </summary>
        private IRepositoryINV _Repository;

        /// <summary>
        /// Caches invoice names under "pattern$companyId$serial" for the life of the process. Only
        /// getInvName fills it.
        /// </summary>
        static System.Collections.Concurrent.ConcurrentDictionary<string, string> invNameDic = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

        private static Launcher _instance;
        /// <summary>
        /// Creates the instance on first access. The constructor resolves the repository from the
        /// IoC container, so the container must be configured before the first call.
        /// </summary>
        public static Launcher Instance
        {
            get
            { 
                if (_instance == null)
                    _instance = new Launcher();
                return _instance;
            }
        }
        ILog log = LogManager.GetLogger(typeof(Launcher));

        private Launcher()
        {
            _Repository = IoC.Resolve<IRepositoryINV>();
        }

        #region ReLaunch

        /// <summary>
        /// Re-signs one invoice that already carries its number. It serializes the invoice to XML,
        /// signs it with the session certificate through the pattern's generator, stores the signed
        /// result, and stamps the publish date and user. Unlike the private Launch, it neither
        /// checks status nor draws a new number.
        /// </summary>
        private void ReLaunch(IInvoice inv, X509Certificate2 cert, String username, IGeneratorINV _Generator)
        {
            String data = inv.GetXMLData();
            var sign = _Generator.CreateInvoice(data, cert);
            inv.Data = _Repository.Store(sign, inv);
            inv.Status = InvoiceStatus.SignedInv;
            inv.PublishDate = DateTime.Now;
            inv.PublishBy = username;
        }

        /// <summary>
        /// Replaces each old invoice with the new one at the same index and keeps the old number.
        /// Both arrays must have the same length. Every pair must share Fkey and match the given
        /// pattern and serial, and the old invoice must not be paid. Signing runs in parallel, and
        /// any exception thrown in the loop body surfaces from Parallel.For as an
        /// AggregateException. The catch then rolls back the invoice transaction and rethrows.
        /// </summary>
        public void ReLaunch(string pattern, string serial, IInvoice[] mInvoiceOldList, IInvoice[] mInvoiceList, EInvoiceContext Context = null)
        {
            if (mInvoiceList.Length != mInvoiceOldList.Length)
            {
                throw new Exception("Số lượng hóa đơn relancher không bằng nhau");
            }
            var _currentUser = Context == null ? FXContext.Current.CurrentUser : Context.CurrentUser;
            var _currentCompany =  Context == null  ? ((EInvoiceContext) FXContext.Current).CurrentCompany : Context.CurrentCompany;
            // A company can name its own delivery implementation under the "IDeliver" config key.
            // Otherwise the container default is used.
            var _deliver = _currentCompany.Config.Keys.Contains("IDeliver") ? InvServiceFactory.GetDeliver(_currentCompany.Config["IDeliver"]) : IoC.Resolve<IDeliver>();
            // The lock object for this pattern and company is created at most once, inside the
            // table lock, before the per-pattern lock below is taken.
            lock (LockTable) if (!LockTable.Contains(pattern + "$" + _currentCompany.id))
            {
                var lockobj = new object();
                LockTable.Add(pattern + "$" + _currentCompany.id, lockobj);
            }

            lock (LockTable[pattern + "$" + _currentCompany.id])
            {
                var PSrv = IoC.Resolve<IPublishInvoiceService>();
                var _InvSrv = InvServiceFactory.GetService(pattern, _currentCompany.id);
                var _Generator = InvServiceFactory.GetGenerator(pattern, _currentCompany.id);
                KeyStores _currentKeystore = KeyStoresManagement.GetKeyStore(_currentCompany.id);
                
                // Batches of more than 50 invoices switch the service to stateful mode. For
                // example, 51 invoices set the flag and 50 do not.
                if (mInvoiceList.Length> 50)
                    _InvSrv.isStateFull = true;
                _InvSrv.BeginTran();
               // The key store session is opened after the transaction begins. The finally block
               // closes it whether signing succeeds or fails.
               var cert = _currentKeystore.OpenSession();
              
               try
                {

                    Parallel.For(0, mInvoiceList.Length,
                        (i, loopState) =>
                        {
                            var inv = mInvoiceList[i];
                            var invOld = mInvoiceOldList[i];
                                if (inv.Pattern != pattern || inv.Serial != serial)
                                    throw new Exception();

                                if (invOld.PaymentStatus == Payment.Paid)
                                {
                                    throw new Exception("Hóa đơn đã thanh toán không được thay đổi");
                                }
                                if (!inv.Fkey.Equals(invOld.Fkey))
                                {
                                    throw new Exception("Fkey relauch không giống nhau");
                                }
                            // The replacement inherits the old invoice's number, so a relaunch
                            // never consumes a new number.
                            inv.No = invOld.No;
                            this.ReLaunch(inv, cert, _currentUser.username, _Generator);
                        }
                    );
                    string _errormessage = "";
                    // Old invoices are deleted before the replacements are created. Both steps run
                    // inside the same transaction that CommitTran finishes below.
                    foreach (var item in mInvoiceOldList)
                    {
                        _InvSrv.Delete(item);
                    }
                    _InvSrv.CreateInvoice(mInvoiceList, out _errormessage);
                    _deliver.PrepareDeliver(mInvoiceList.ToArray(), _currentCompany);
                    _InvSrv.CommitTran();

                   

                }
                catch (System.Exception ex)
                {
                    _InvSrv.RolbackTran();
                    log.Error(ex);
                    throw ex;
                }
                finally
                {
                    _currentKeystore.CloseSession();
                }

            }
        }



        /// <summary>
        /// Runs the same replacement flow, but reports validation and signing failures through the
        /// out parameters instead of throwing. An empty ErrorMessages means success. ErrorColumn
        /// holds the index of the failing pair when one was recorded, and -1 otherwise. Each new
        /// invoice also gets its name from the publish service. A pattern or serial mismatch, and
        /// any other exception, still rolls back and rethrows.
        /// </summary>
        public void ReLaunch(string pattern, string serial, IInvoice[] mInvoiceOldList, IInvoice[] mInvoiceList,
           out int ErrorColumn,
            out String ErrorMessages, EInvoiceContext Context = null)
        {
            log.Info("Core start relaunch" + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss"));
            ErrorColumn = 0;
            ErrorMessages = "";
            if (mInvoiceList.Length != mInvoiceOldList.Length)
            {
                throw new Exception("Số lượng hóa đơn relauncher không bằng nhau");
            }
            var _currentUser = Context == null ? FXContext.Current.CurrentUser : Context.CurrentUser;
            var _currentCompany = Context == null ? ((EInvoiceContext)FXContext.Current).CurrentCompany : Context.CurrentCompany;
            var _deliver = _currentCompany.Config.Keys.Contains("IDeliver") ? InvServiceFactory.GetDeliver(_currentCompany.Config["IDeliver"]) : IoC.Resolve<IDeliver>();
                var PSrv = IoC.Resolve<IPublishInvoiceService>();
                var _InvSrv = InvServiceFactory.GetService(pattern, _currentCompany.id);
                var _Generator = InvServiceFactory.GetGenerator(pattern, _currentCompany.id);
                KeyStores _currentKeystore = KeyStoresManagement.GetKeyStore(_currentCompany.id);

                if (mInvoiceList.Length > 50)
                    _InvSrv.isStateFull = true;
                _InvSrv.BeginTran();
                var cert = _currentKeystore.OpenSession();
                log.Info("Format Data " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss"));
                try
                {
                    List<int> newInvoiceIDs = new List<int>();
                    int lastStt = -1;
                    string err = "";
                    // Validation failures call Stop, which ends the loop as soon as possible.
                    // Numbering and signing exceptions call Break, which still lets iterations
                    // with lower indices run.
                    Parallel.For(0, mInvoiceList.Length,
                        (i, loopState) =>
                        {
                            var inv = mInvoiceList[i];
                            var invOld = mInvoiceOldList[i];
                            if (inv.Pattern != pattern || inv.Serial != serial)
                                throw new Exception();
                            try
                            {
                                // A paid original or an Fkey mismatch records this pair's index
                                // and message and skips signing it.
                                if (invOld.PaymentStatus == Payment.Paid)
                                {
                                    lastStt = i;
                                    err = "Hóa đơn đã thanh toán không được thay đổi";
                                    loopState.Stop();
                                    return;
                                }
                                if (!inv.Fkey.Equals(invOld.Fkey))
                                {
                                    lastStt = i;
                                    err = "Fkey relauch không giống nhau";
                                    loopState.Stop();
                                    return;
                                }
                                inv.No = invOld.No;
                                String invoiceName = PSrv.GetInvName(_currentCompany.id, pattern, inv.Serial);
                                inv.Name = invoiceName;


                                this.ReLaunch(inv, cert, _currentUser.username, _Generator);
                            }
                            catch (ExceedNoException ex)
                            {
                                err = ex.Message;
                                loopState.Break();
                            }
                            catch (NoPublishInvException ex2)
                            {
                                err = ex2.Message;
                                loopState.Break();
                            }
                            catch (DsigException ex2)
                            {
                                // Only this branch and the validation checks record an index.
                                // ExceedNoException and NoPublishInvException set just the
                                // message, so ErrorColumn can stay -1 while ErrorMessages is
                                // filled.
                                if (lastStt < i)
                                {
                                    lastStt = i;
                                }
                                err = ex2.Message;
                                loopState.Break();
                            }
                        }
                    );
                    ErrorColumn = lastStt;
                    ErrorMessages = err;
                    // Any recorded message aborts the whole batch: nothing is deleted or created,
                    // and the caller reads the out values.
                    if (!string.IsNullOrEmpty(err)) { _InvSrv.RolbackTran(); return; }

                    log.Info("Save to datatabase:" + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss"));
                    string _errormessage = "";
                    foreach (var item in mInvoiceOldList)
                    {
                        _InvSrv.Delete(item);
                    }
                    _InvSrv.CreateInvoice(mInvoiceList, out _errormessage);
                    log.Info("Deliver " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss"));
                    _deliver.PrepareDeliver(mInvoiceList.ToArray(), _currentCompany);
                    log.Info("Commit tran "+ DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss"));
                    _InvSrv.CommitTran();
                    PSrv.CommitChanges();
                    lastStt = 0;
                    log.Info("end " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss"));
                }
                catch (System.Exception ex)
                {
                    _InvSrv.RolbackTran();
                    log.Error(ex);
                    throw ex;
                }
                finally
                {
                    _currentKeystore.CloseSession();
                }
        }
        #endregion

        #region Cancel

        /// <summary>
        /// Marks every given invoice canceled and updates it through the service for that invoice's
        /// own pattern, so one batch may mix patterns. The loop runs between BeginTran and
        /// CommitTran on the publish service. On failure that transaction is rolled back and the
        /// exception is rethrown. No pattern lock is taken.
        /// </summary>
        public void Cancel(IInvoice[] mInvoiceList, EInvoiceContext Context = null)
        {
            var _currentCompany = Context == null ? ((EInvoiceContext)FXContext.Current).CurrentCompany : Context.CurrentCompany;
            var PSrv = IoC.Resolve<IPublishInvoiceService>();
            PSrv.BeginTran();
            try
            {
                foreach (var item in mInvoiceList)
                {
                    var _InvSrv = InvServiceFactory.GetService(item.Pattern, _currentCompany.id);
                    item.Status = InvoiceStatus.CanceledInv;
                    _InvSrv.Update(item);
                }
                PSrv.CommitTran();
            }
            catch (System.Exception ex)
            {
                PSrv.RolbackTran();
                log.Error(ex);
                throw ex;
            }
        }
        #endregion

        #region Launch

        /// <summary>
        /// Launch hóa đơn
        /// </summary>
        private void Launch(IInvoice inv, INoTransaction Notran, X509Certificate2 cert, String username, IGeneratorINV _Generator)
        {
            // Only new invoices are numbered and signed. An invoice in any other status is
            // returned unchanged.
            if (inv.Status != InvoiceStatus.NewInv)
                return;

            // The number and the serial are both read under a lock on the number transaction, so
            // they come from the same state. The transaction's serial overwrites whatever serial
            // the invoice carried.
            lock (Notran)
            {
                inv.No = Notran.GetNextNo();
                inv.Serial = Notran.InvSerial;
            }

            // A blank name is filled from the shared name cache, keyed by pattern, serial and
            // company.
            if (String.IsNullOrEmpty(inv.Name))
                inv.Name = getInvName(inv.Pattern, inv.Serial, inv.ComID);

            // From here the steps match the private ReLaunch: serialize, sign with the session
            // certificate, store, and mark signed.
            String data = inv.GetXMLData();
            var sign = _Generator.CreateInvoice(data, cert);
            inv.Data = _Repository.Store(sign, inv);
            inv.Status = InvoiceStatus.SignedInv;
            inv.PublishDate = DateTime.Now;
            inv.PublishBy = username;

        }

        /// <summary>
        /// Throwing wrapper. The out-parameter Launch sets ErrorColumn to -1 when no invoice
        /// recorded an index, so any other value is turned into an exception carrying
        /// ErrorMessages.
        /// </summary>
        public void Launch(string pattern, string serial, IInvoice[] mInvoiceList, EInvoiceContext Context = null)
        {
            String ErrorMessages = "";
            int ErrorColumn = -1;
            Launch(pattern, serial, mInvoiceList, out ErrorColumn, out ErrorMessages, Context);
            if (ErrorColumn != -1) throw new Exception(ErrorMessages);
        }

        /// <summary>
        /// Publishes new invoices under the pattern lock. It checks certificate expiry, opens a
        /// number transaction, numbers and signs the invoices in order, saves them, prepares
        /// delivery, and commits the number and invoice transactions. Signing stops at the first
        /// ExceedNoException, NoPublishInvException or DsigException; that invoice's index goes to
        /// ErrorColumn and its message to ErrorMessages. Any other exception rolls back both
        /// transactions and is rethrown.
        /// </summary>
        public void Launch(string pattern, string serial, IInvoice[] mInvoiceList, out int ErrorColumn, out String ErrorMessages, EInvoiceContext Context = null)
        {
            log.Info("Core start launch");
            ErrorColumn = 0;
            ErrorMessages = "";
            IdentityManagement.Domain.user _currentUser = Context == null ?  FXContext.Current.CurrentUser : Context.CurrentUser;
            var _currentCompany = Context == null ? ((EInvoiceContext)FXContext.Current).CurrentCompany : Context.CurrentCompany;
            var _deliver = _currentCompany.Config.ContainsKey("IDeliver") ? InvServiceFactory.GetDeliver(_currentCompany.Config["IDeliver"]) : IoC.Resolve<IDeliver>();
            // The registration fetched here decides, after commit, whether the batch is sent for
            // certification.
            RegisterTemp register = InvServiceFactory.GetRegister(pattern, _currentCompany.id);
            lock (LockTable) if (!LockTable.Contains(String.Format("{0}${1}", pattern, _currentCompany.id)))
            {
                var lockobj = new object();
                LockTable.Add(String.Format("{0}${1}", pattern, _currentCompany.id), lockobj);
            }
            lock (LockTable[String.Format("{0}${1}", pattern, _currentCompany.id)])
            {
                var PSrv = IoC.Resolve<IPublishInvoiceService>();
                var _InvSrv = InvServiceFactory.GetService(pattern, _currentCompany.id);
                var _Generator = InvServiceFactory.GetGenerator(pattern, _currentCompany.id);
                KeyStores _currentKeystore = KeyStoresManagement.GetKeyStore(_currentCompany.id);

                if (mInvoiceList.Length > 50)
                    _InvSrv.isStateFull = true;
                _InvSrv.BeginTran();

               var cert = _currentKeystore.OpenSession();
               INoTransaction Notran = null;
                try
                {
               // Only key stores of type 0, 1 or 2 get the expiry check. An expiration date
               // earlier than today throws ExpiredDateException, which the catch below handles. At
               // that point Notran is still null, so only the invoice transaction is rolled back.
               if (_currentKeystore.Type == 0 || _currentKeystore.Type == 1 || _currentKeystore.Type == 2) 
               if (DateTime.Parse(cert.GetExpirationDateString()) < DateTime.Today)
               {
                   ErrorMessages = "Certificate is expired: " + cert.GetExpirationDateString();
                   log.Error("Certificate is expired: " + cert.GetExpirationDateString());
                   throw new ExpiredDateException(ErrorMessages);
               }
               // The number transaction opens only after the certificate check has passed.
               Notran = NoFactory.Instance.OpenTran(pattern, serial, _currentCompany.id, PSrv);
               log.Info("Format Data ");
                    #region format data
                    List<int> lstStt = new List<int>();
                    int lastStt = -1;
                    string err = "";
                    for (int i = 0; i < mInvoiceList.Length; i++)
                    {
                        var inv = mInvoiceList[i];
                        // An arising date left at Enumerations.MinDate is replaced with the
                        // current time before signing.
                        if (inv.ArisingDate == Enumerations.MinDate)
                            inv.ArisingDate = DateTime.Now;
                        try
                        {
                            this.Launch(inv, Notran, cert, _currentUser.username, _Generator);
                        }
                        catch (ExceedNoException ex)
                        {
                            err = ex.Message;
                            // The loop is sequential and breaks on the first failure, so lastStt
                            // ends up as that failure's index.
                            if (lastStt < i)
                            {
                                lastStt = i;
                            }
                            break;
                        }
                        catch (NoPublishInvException ex)
                        {
                            err = ex.Message;
                            if (lastStt < i)
                            {
                                lastStt = i;
                            }
                            break;
                        }
                        catch (DsigException ex)
                        {
                            // A signature failure hands back the number just drawn. The other two
                            // exceptions keep the number.
                            Notran.GetBackNo();
                            if (lastStt < i)
                            {
                                lastStt = i;
                            }
                            err = ex.Message;
                            break;
                        }
                    }
                    ErrorColumn = lastStt;
                    ErrorMessages = err;
                    #endregion
                    log.Info("Save to datatabase");
                    bool ResultSaveToDB = true;
                    string _errormessage = "";
                    // Either a false return or a non-empty message from CreateInvoice becomes an
                    // exception. The catch then rolls back both transactions.
                    if (!_InvSrv.CreateInvoice(mInvoiceList, out _errormessage) || !string.IsNullOrEmpty(_errormessage))
                        throw new Exception(_errormessage);
                    log.Info("Start deliver");
                    _deliver.PrepareDeliver(mInvoiceList.ToArray(), _currentCompany);
                    log.Info("Commit tran");
                    // The number transaction is committed before the invoice transaction.
                    Notran.CommitTran();
                    _InvSrv.CommitTran();
                    log.Info("process-invoice-finish");
                    lastStt = 0;
                    // Certification runs after both commits, so its failures are only logged and
                    // the published invoices stay. When the provider type does not resolve to an
                    // ICertifyProvider, ErrorMessages becomes a success message that includes the
                    // invoice count. Otherwise a non-blank provider result replaces ErrorMessages.
                    if (register.IsCertify)
                    {
                        try {
                            ICertifyProvider _CertifyProvider = IoC.Resolve(Type.GetType(register.ICertifyProvider)) as ICertifyProvider;
                            log.Info("_CertifyProvider:"+ _CertifyProvider);
                            if (_CertifyProvider == null)
                                ErrorMessages = string.Format("Phát hành thành công {0} hóa đơn.",mInvoiceList.Count());
                            else
                            {
                                string retmes = _CertifyProvider.Certify(pattern, mInvoiceList, _currentCompany, false);
                                if (!string.IsNullOrWhiteSpace(retmes))
                                    ErrorMessages = retmes;
                            }
                        }
                        catch (Exception ex) {
                            log.Error(ex);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    log.Error("Launcher:" + ex);
                    if (Notran != null) Notran.RolBackTran();
                    _InvSrv.RolbackTran();
                    throw ex;
                }
                finally
                {
                    // The finally block always closes the key store session. It releases the
                    // number transaction through NoFactory only if that transaction was opened,
                    // and it clears the stateful flag whatever the batch size.
                    _currentKeystore.CloseSession();
                    if (Notran != null) NoFactory.Instance.Close(pattern, _currentCompany.id);
                    _InvSrv.isStateFull = false;
                }
            }

        }

        #endregion

        #region RemoteLaunch   

        /// <summary>
        /// Second step of remote publishing. Each dictionary entry pairs an invoice with the
        /// customer's signature over the digest returned by GetDigestForRemote. Under the pattern
        /// lock, it opens the invoice and number transactions and saves each invoice through the
        /// private RemoteLaunch. It then commits both transactions, or rolls both back and
        /// rethrows. Every invoice must match the given pattern and serial.
        /// </summary>
        public void RemoteLaunch(string pattern, string serial, IDictionary<IInvoice, Byte[]> invoiceSigns, EInvoiceContext Context = null)
        {
            IdentityManagement.Domain.user _currentUser = Context == null ? FXContext.Current.CurrentUser : Context.CurrentUser;
            var _currentCompany = Context == null ? ((EInvoiceContext)FXContext.Current).CurrentCompany : Context.CurrentCompany;
            lock (LockTable) if (!LockTable.Contains(pattern + "$" + _currentCompany.id))
            {
                var lockobj = new object();
                LockTable.Add(pattern + "$" + _currentCompany.id, lockobj);
            }
            lock (LockTable[pattern + "$" + _currentCompany.id])
            {
                var PSrv = IoC.Resolve<IPublishInvoiceService>();
                var _InvSrv = InvServiceFactory.GetService(pattern, _currentCompany.id);
                KeyStores _currentKeystore = KeyStoresManagement.GetKeyStore(_currentCompany.id);
                _InvSrv.BeginTran();
                INoTransaction Notran = null;
                try
                {
                    Notran = NoFactory.Instance.OpenTran(pattern, serial, _currentCompany.id, PSrv);
                    foreach (var item in invoiceSigns)
                    {
                        var inv = item.Key;
                        if (inv.Pattern != pattern || inv.Serial != serial)
                            throw new Exception();
                        // The key store's SerialCert is passed on to WrapCustomerPublishSign for
                        // each invoice.
                        RemoteLaunch(inv, Notran, _InvSrv, item.Value, _currentUser, _currentCompany, _currentKeystore.SerialCert);
                    }
                    Notran.CommitTran();
                    _InvSrv.CommitTran();
                }
                catch (System.Exception ex)
                {
                    if (Notran != null) Notran.RolBackTran();
                    _InvSrv.RolbackTran();
                    log.Error(ex);
                    throw ex;
                }
                finally
                {
                    _currentKeystore.CloseSession();
                    if (Notran != null) NoFactory.Instance.Close(pattern, _currentCompany.id);
                    
                }
            }
        }

        /// <summary>
        /// First step of remote publishing. It draws a number for each invoice, serializes the
        /// invoice, and asks the generator for a digest. It caches the data the generator returns
        /// and returns Base64 digests keyed by invoice id. The certificate comes from the
        /// certificate service by the key store's serial, not from a key store session. The number
        /// transaction is closed without a commit. A repeated invoice id makes Dictionary.Add
        /// throw.
        /// </summary>
        public IDictionary<String, String> GetDigestForRemote(string pattern, string serial, IInvoice[] mInvoiceList)
        {
            IDictionary<String, String> digests = new Dictionary<string, string>();
            IdentityManagement.Domain.user _currentUser = FXContext.Current.CurrentUser;
            var _currentCompany = ((EInvoiceContext)FXContext.Current).CurrentCompany;
            lock (LockTable) if (!LockTable.Contains(pattern + "$" + _currentCompany.id))
            {
                var lockobj = new object();
                LockTable.Add(pattern + "$" + _currentCompany.id, lockobj);
            }
            lock (LockTable[pattern + "$" + _currentCompany.id])
            {
                var _currentKeystore = KeyStoresManagement.GetKeyStore(_currentCompany.id);
                var csrv = IoC.Resolve<ICertificateService>();
                // The stored certificate text is Base64, which is decoded to bytes to build the
                // X509Certificate2.
                var cert = new X509Certificate2(Convert.FromBase64String(csrv.GetCertFromSerial(_currentKeystore.SerialCert).Cert));
                try
                {
                    var PSrv = IoC.Resolve<IPublishInvoiceService>();
                    var Notran = NoFactory.Instance.OpenTran(pattern, serial, _currentCompany.id, PSrv);
                    foreach (var inv in mInvoiceList)
                    {
                        if (inv.Pattern != pattern || inv.Serial != serial)
                            throw new Exception();
                        inv.No = Notran.GetNextNo();
                        String data = inv.GetXMLData();
                        byte[] Data;
                        var digest = InvServiceFactory.GetGenerator(pattern, _currentCompany.id).GetDigestForRemote(Encoding.UTF8.GetBytes(data), out Data, cert);
                        // The cache key is "pattern;serial;no_companyId". For example, P1, S1,
                        // number 42 and company 7 give "P1;S1;42_7".
                        string key = inv.Pattern + ";" + inv.Serial + ";" + inv.No;
                        // The absolute five-minute expiry means RemoteLaunch must run within that
                        // window, or its cache lookup returns null.
                        HttpRuntime.Cache.Insert(key + "_" + _currentCompany.id, Data, null, DateTime.Now.AddMinutes(5), System.Web.Caching.Cache.NoSlidingExpiration);
                        digests.Add(Convert.ToString(inv.id), Convert.ToBase64String(digest));
                    }
                }
                catch (System.Exception ex)
                {
                    log.Error(ex);
                    throw ex;
                }
                finally
                {
                    _currentKeystore.CloseSession();
                    NoFactory.Instance.Close(pattern, _currentCompany.id);
                }
            }
            return digests;
        }

        /// <summary>
        /// Phát hành cho khách hàng
        /// </summary>
        private void RemoteLaunch(IInvoice inv, INoTransaction Notran, IInvoiceService _InvSrv, Byte[] CustomerSign, IdentityManagement.Domain.user _currentUser, Company _currentCompany, string certSerial)
        {
            // Only new invoices are processed. It draws a number again and rebuilds the cache key
            // from it, so the cached data is found only when this number equals the one used in
            // GetDigestForRemote. It then wraps the cached data with the customer's signature,
            // stores the result, marks the invoice signed, and saves it. Email failures afterwards
            // are only logged and do not undo the save.
            if (inv.Status != InvoiceStatus.NewInv)
                return;
            inv.No = Notran.GetNextNo();
            String data = inv.GetXMLData();
            var _Generator = InvServiceFactory.GetService(inv.Pattern, _currentCompany.id);
            var _invGenerator = InvServiceFactory.GetGenerator(inv.Pattern, _currentCompany.id);
            string key = inv.Pattern + ";" + inv.Serial + ";" + inv.No + "_" + _currentCompany.id;
            Byte[] dataComplate = (Byte[])HttpRuntime.Cache[key];
            var sign = _invGenerator.WrapCustomerPublishSign(dataComplate, CustomerSign, certSerial);
            inv.Data = _Repository.Store(sign, inv);
            inv.Status = InvoiceStatus.SignedInv;
            inv.PublishDate = DateTime.Now;
            inv.PublishBy = _currentUser.username;
            _InvSrv.Save(inv);
            try
            {
                #region mail              
                var emailsrv = IoC.Resolve<FX.Utils.EmailService.IEmailService>();
                var emailsetting = new Dictionary<string, string>(1)
                {
                     {"$site", "Thông báo về việc phát hành Hóa đơn điện tử"}               
                };


                var emailbody = new Dictionary<string, string>(5)
                {
                    {"$company", _currentCompany.Name}
                };
                string Portal = ConfigurationManager.AppSettings["Portal"];
                string fileurl = Utils.createInvoiceDownloadLink(Portal, inv.id.ToString(), inv.Pattern, _currentCompany.id.ToString(), _currentUser.username);
                // The token is the Base64 of the UTF-8 text "id_pattern_companyId". For example,
                // invoice 15, pattern P1 and company 7 encode "15_P1_7". The view and PDF links
                // share this token.
                string fileToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(inv.id.ToString() + "_" + inv.Pattern + "_" + _currentCompany.id.ToString()));
                string invoiceurl = Portal + "/Email/EmailInvoiceView?token=" + fileToken;
                emailbody.Add("$fileUrl", fileurl);
                emailbody.Add("$pdfUrl", Portal + "/Email/PdfDownload?token=" + fileToken);
                emailbody.Add("$invoiceUrl", invoiceurl);
                emailbody.Add("$pattern", inv.Pattern);
                emailbody.Add("$serial", inv.Serial);
                // The format "0000000" pads the number to seven digits, so 42 becomes "0000042".
                emailbody.Add("$invNumber", inv.No.ToString("0000000"));


                // The recipient is the email of the customer found by the invoice's customer code
                // within this company.
                var customer = IoC.Resolve<ICustomerService>().SearchCusCode(inv.CusCode, _currentCompany.id);
                emailsrv.ProcessEmail("invoice-sender@mailer.example", customer.Email, "MessagerMail", emailsetting, emailbody);
                #endregion
            }
            catch (System.Exception ex)
            {
                log.Error(ex);
            }
        }

        #endregion

        #region Createvà launch

        /// <summary>
        /// Tạo và lauch hóa đơn
        /// </summary>
        public void CreateAndLaunch(IInvoice Invoice)
        {
            // Publishes a single invoice with its own pattern and serial through the throwing
            // Launch wrapper, using the ambient context.
            Launch(Invoice.Pattern, Invoice.Serial, new IInvoice[] { Invoice }, null);
        }
        #endregion

        #region Thay thế, điều chỉnh hóa đơn
        /// <summary>
        /// Phát hành thay thế hóa đơn
        /// </summary>
        /// <param name="OriINV">Hóa đơn gốc</param>
        /// <param name="lst">Services cần điều chỉnh, thay thế</param>
        /// <param name="INV">Data cho hóa đơn thay thế</param>
        /// <param name="attachfile">Thông tin đính kèm</param>
        public void PublishReplace(IInvoice OriINV, IList<ProductInv> lst, InvoiceBase INV, string attachfile = "")
        {
            // Builds the replacement. An AdjustInv entry with ReplacedInv status links it to the
            // original, and CertifiedOriginalID is copied over. The product list is replaced only
            // when a non-empty one is passed. The type is set to ForReplace and a note quoting the
            // original is written. It then publishes through the out-parameter Launch. Only when
            // ErrorColumn is -1 is the original marked replaced, annotated, mailed about and
            // updated. Exceptions from Launch propagate before the original is touched.
            var _currentCompany = ((EInvoiceContext)FXContext.Current).CurrentCompany;
            log.Debug(string.Format("Replace invocie {0};{1};{2}", OriINV.Pattern, OriINV.Serial, OriINV.No));
            DateTime createddate_ori = OriINV.ArisingDate;
            AdjustInv adjustinfo = new AdjustInv();
            adjustinfo.InvId = OriINV.id;
            adjustinfo.ComID = OriINV.ComID;
            adjustinfo.Pattern = OriINV.Pattern;
            adjustinfo.Status = ProcessingStatus.ReplacedInv;
            adjustinfo.Description = "Hóa đơn thay thế";

            INV.CertifiedOriginalID = OriINV.CertifiedID;

            if (lst != null && lst.Count > 0)
                INV.Products = lst.Select(p => (IProductInv)p).ToList();

            adjustinfo.Attachefile = attachfile;
            INV.Adjusts.Add(adjustinfo);
            INV.Type = InvoiceType.ForReplace;

            //Xây dựng nội dung thông báo trên hóa đơn.
            String replaceinvmessager = _currentCompany.Config.ContainsKey("ReplaceString") ? _currentCompany.Config["ReplaceString"]
                                : "Hóa đơn này thay thế hóa đơn số: @InvNo, Ký hiệu: @InvSerial, " +
                                  "Gửi ngày @InvDay Tháng @InvMonth Năm @InvYear";

            // For an original numbered 42 with serial S1 arising on day 5 of month 3, the
            // placeholders become "0000042", "S1", "5" and "3". Day and month are not padded here,
            // unlike in PublishAdjust.
            replaceinvmessager = replaceinvmessager.Replace("@InvNo", OriINV.No.ToString("0000000"))
                                                    .Replace("@InvSerial", OriINV.Serial)
                                                    .Replace("@InvDay", createddate_ori.Day.ToString())
                                                    .Replace("@InvMonth", createddate_ori.Month.ToString())
                                                    .Replace("@InvYear", createddate_ori.Year.ToString()); ;

            INV.ProcessInvNote = replaceinvmessager;

            string _errormessage = "";

            int ErrorColumn = -1;
            Launch(INV.Pattern, INV.Serial, new IInvoice[] { INV }, out ErrorColumn, out _errormessage);

            log.Debug("Replace invocie- Update Old Invoice Status");
            if (ErrorColumn == -1)
            {
                OriINV.Status = InvoiceStatus.ReplacedInv;
                // The annotation takes the name from HttpContext.Current, so this branch needs an
                // active web request.
                OriINV.Note += string.Format("|| Hóa đơn bị thay thế  bởi: {0}    Thời gian thay thế:{1}",
                                                    System.Web.HttpContext.Current.User.Identity.Name,
                                                    DateTime.Now);
                var _InvSrv = InvServiceFactory.GetService(INV.Pattern, OriINV.ComID);
                // The result is ignored, and ProcessingSendmail catches its own failures, so a
                // mail problem never blocks the update of the original.
                ProcessingSendmail(OriINV, INV, 1, OriINV.Pattern);
                _InvSrv.Update(OriINV);
                _InvSrv.CommitChanges();
            }
            log.Debug("Replace invocie- Update complete.");
        }


        /// <summary>
        /// Sends the notice about an adjusted (processingType 0) or replaced (1) invoice to the
        /// original invoice's customer. Mail goes out only when the company config holds the
        /// matching "MessagerAdjust" or "MessagerReplace" key and the customer has a non-empty
        /// email. It returns true whenever nothing throws, including when no mail is sent. It
        /// returns false after logging the exception message.
        /// </summary>
        private bool ProcessingSendmail(IInvoice oInv, IInvoice newInv, int processingType, string pattern)
        {
            try
            {
                var inv = IoC.Resolve<ICustomerService>().SearchCusCode(oInv.CusCode, oInv.ComID);
                Company _currentCompany = ((EInvoiceContext)FXContext.Current).CurrentCompany;

                if (((_currentCompany.Config.Keys.Contains("MessagerAdjust") && processingType == 0) ||
                     (_currentCompany.Config.Keys.Contains("MessagerReplace") && processingType == 1))
                     && !string.IsNullOrEmpty(inv.Email))
                {
                    var emailsrv = IoC.Resolve<FX.Utils.EmailService.IEmailService>();
                    var emailsetting = new Dictionary<string, string>(1)
                    {
                        {"subject",""}
                    };

                    var emailbody = new Dictionary<string, string>(9)
                    {
                        {"$CompanyName", _currentCompany.Name},
                        {"$pattern",  oInv.Pattern},
                        {"$serial", oInv.Serial},
                        {"$invNumber",  oInv.No.ToString("0000000")},
                        {"$Newpattern",  newInv.Pattern},
                        {"$NewSerial", newInv.Serial},
                        {"$NewInvMumber",  newInv.No.ToString("0000000")},
                        {"$AdjustType",  Utils.GetNameInvoiceType(newInv.Type)}
                    };
                    var userinfo = FXContext.Current.CurrentUser;
                    // The record link uses the company's "LinkEmail" config entry as its base,
                    // falling back to the "Portal" app setting.
                    string linkMail = _currentCompany.Config.Keys.Contains("LinkEmail") ? _currentCompany.Config["LinkEmail"]
                       : ConfigurationManager.AppSettings["Portal"];
                    var recordLink = Utils.recordsDownloadLink(linkMail, oInv.id.ToString(), newInv.id.ToString(), pattern, _currentCompany.id.ToString(), userinfo.username);
                    emailbody.Add("$RecordUrl", recordLink);
               
                    // The sender label comes from the company's "LabelMail" config entry, with a
                    // built-in default otherwise.
                    string _LabelMail = _currentCompany.Config.ContainsKey("LabelMail") ? _currentCompany.Config["LabelMail"] : "notify@invoice-mail.example";
                    if (processingType == 0) emailsrv.ProcessEmail(_LabelMail, inv.Email, "MessagerAdjust", emailsetting, emailbody);
                    else if (processingType == 1) emailsrv.ProcessEmail(_LabelMail, inv.Email, "MessagerReplace", emailsetting, emailbody);
                }
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Phát hành điều chỉnh hóa đơn
        /// </summary>
        /// <param name="OriINV">Hóa đơn gốc</param>
        /// <param name="lst">Services cần điều chỉnh, thay thế</param>
        /// <param name="INV">Data cho hóa đơn điều chỉnh</param>
        /// <param name="attachfile">Thông tin đính kèm</param>
        public void PublishAdjust(IInvoice OriINV, IList<ProductInv> lst, InvoiceBase INV, string attachfile = "")
        {
            // Builds and publishes an adjusting invoice in the same way as PublishReplace, but
            // with AdjustedInv status. INV.Type is not changed here, so the type the caller set
            // drives @AdjustType in the note and the email. The original is updated only when
            // ErrorColumn is -1.
            var _currentCompany = ((EInvoiceContext)FXContext.Current).CurrentCompany;

            log.Debug(string.Format("Adjust invocie {0};{1};{2}", OriINV.Pattern, OriINV.Serial, OriINV.No));
            AdjustInv adjustinfo = new AdjustInv();
            adjustinfo.InvId = OriINV.id;
            adjustinfo.ComID = OriINV.ComID;
            adjustinfo.Pattern = OriINV.Pattern;
            adjustinfo.Status = ProcessingStatus.AdjustedInv;
            adjustinfo.Description = "Hóa đơn điều chỉnh";

            INV.CertifiedOriginalID = OriINV.CertifiedID;

            if (lst != null && lst.Count > 0)
                INV.Products = lst.Select(p => (IProductInv)p).ToList();

            adjustinfo.Attachefile = attachfile;
            INV.Adjusts.Add(adjustinfo);

            DateTime createddate_ori = OriINV.ArisingDate;

            //Xây dựng nội dung thông báo trên hóa đơn.
            String adjustinvmessager = _currentCompany.Config.Keys.Contains("AdjustString") ? _currentCompany.Config["AdjustString"]
                                    : "@AdjustType cho hóa đơn số: @InvNo, Ký hiệu hóa đơn: @InvSerial, Ngày @InvDay Tháng @InvMonth Năm @InvYear";

            // Day and month are padded to two digits here, so day 5 becomes "05".
            adjustinvmessager = adjustinvmessager.Replace("@AdjustType", Utils.GetNameInvoiceType(INV.Type))
                                                .Replace("@InvNo", OriINV.No.ToString("0000000"))
                                                .Replace("@InvSerial", OriINV.Serial)
                                                .Replace("@InvDay", createddate_ori.Day.ToString("00"))
                                                .Replace("@InvMonth", createddate_ori.Month.ToString("00"))
                                                .Replace("@InvYear", createddate_ori.Year.ToString());

            INV.ProcessInvNote = adjustinvmessager;

            string _errormessage = "";

            int ErrorColumn = -1;
            Launch(INV.Pattern, INV.Serial, new IInvoice[] { INV }, out ErrorColumn, out _errormessage);

            log.Debug("Adjust invocie - Update Old Invoice Status");
            if (ErrorColumn == -1)
            {
                OriINV.Status = InvoiceStatus.AdjustedInv;
                OriINV.Note += string.Format("|| Hóa đơn bị điều chỉnh  bởi: {0}.   Thời gian điều chỉnh:{1}",
                                                System.Web.HttpContext.Current.User.Identity.Name,
                                                DateTime.Now);
                var _InvSrv = InvServiceFactory.GetService(INV.Pattern, OriINV.ComID);
                ProcessingSendmail(OriINV, INV, 0, OriINV.Pattern);
                _InvSrv.Update(OriINV);
                _InvSrv.CommitChanges();
            }
            log.Debug("Adjust invocie- Update complete.");
        }
        #endregion

        /// <summary>
        /// Returns the invoice name cached under "pattern$companyId$serial", for example "P1$7$S1".
        /// On a miss it fetches the name from the publish service and stores it. Two concurrent
        /// misses may both fetch, and the last write wins. Later calls never consult the service
        /// again for that key.
        /// </summary>
        private string getInvName(string pattern, string serial, int ComID)
        {
            var key = pattern + "$" + ComID + "$" + serial;
            if (!invNameDic.ContainsKey(key))
            {
                var PSrv = IoC.Resolve<IPublishInvoiceService>();
                var Name = PSrv.GetInvName(ComID, pattern, serial);
                invNameDic[key] = Name;
            }

            return invNameDic[key];
        }
    }
}
