/*
 * Resolves invoice templates, and from them the service, invoice type, view, generator and viewer,
 * for a company and invoice pattern, keeping process-wide caches. A pattern and company id are
 * first mapped to a template name through registration records (GetTempName), and that name is
 * then looked up in the template cache, which Initial fills in bulk. On a cache miss, most lookups
 * query the template service, add the row to the cache and continue. Implementation classes are
 * stored as type-name strings, turned into types with Type.GetType and resolved through the IoC
 * container. Generator, deliverer and viewer lookups fall back to the container's default
 * registration on any error.
 */
using System;
using System.Linq;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using EInvoice.Core.Launching;
using EInvoice.Core.Viewer;
using FX.Core;
using log4net;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using EInvoice.Core;

namespace EInvoice.Core
{
    public class InvServiceFactory
    {
        /// <summary>
        /// Shared logger for every method; failures are logged here before they are rethrown or
        /// replaced by a fallback.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(InvServiceFactory));
        /// <summary>
        /// Template cache keyed by TemplateName. Initial fills it in bulk without XsltFile; the
        /// name-based and pattern-based template lookups fill that field in lazily.
        /// </summary>
        private static ConcurrentDictionary<string, InvTemplate> _Temps = new ConcurrentDictionary<string, InvTemplate>();
        /// <summary>
        /// Set only when Initial finishes without an exception. Lookups check it and call Initial
        /// again while it is false, and each such call replaces all three caches.
        /// </summary>
        private static bool isInitial = false;
        /// <summary>
        /// Maps the key "comId$pattern" to a template name, for example comId 12 with pattern "P1"
        /// gives key "12$P1".
        /// </summary>
        private static ConcurrentDictionary<string, string> _PatternTemp;
        /// <summary>
        /// Maps the same "comId$pattern" key to the full RegisterTemp row.
        /// </summary>
        private static ConcurrentDictionary<string, RegisterTemp> _RegisTemps;

        /// <summary>
        /// Initial all static template theo
        /// </summary>
        public static void Initial()
        {
            // Start time, used only to log how many milliseconds the load took.
            DateTime start = DateTime.Now;
            try
            {
                log.Info("Initial all static template ||" + start);
                // All three caches are replaced, not cleared, so pattern and register entries
                // cached before this call are dropped along with the templates.
                _Temps = new ConcurrentDictionary<string, InvTemplate>();
                _PatternTemp = new ConcurrentDictionary<string, string>();
                _RegisTemps = new ConcurrentDictionary<string, RegisterTemp>();
                #region Get all template

                IInvTemplateService iInvServ = FX.Core.IoC.Resolve<IInvTemplateService>();
                // The projection leaves XsltFile unset, so every template loaded here starts with
                // XsltFile null until a lookup by name or pattern fills it.
                var temps =
                                iInvServ.Query
                                    .Select(o => new InvTemplate()
                                    {
                                        Id = o.Id,
                                        TemplateName = o.TemplateName,
                                        IGenerator = o.IGenerator,
                                        InvoiceType = o.InvoiceType,
                                        IViewer = o.IViewer,
                                        ServiceType = o.ServiceType,
                                        InvoiceView = o.InvoiceView,
                                        InvCateID = o.InvCateID,
                                        InvCateName = o.InvCateName
                                    })
                                    .ToList();
                // The whole list is passed to UnbindSession before the objects are placed in the
                // long-lived cache.
                iInvServ.UnbindSession(temps);
                foreach (var t in temps)
                {
                    // When two rows share a TemplateName, the first one in query order is kept. A
                    // null name makes the dictionary throw ArgumentNullException, which lands in
                    // the catch below with the cache only partly filled.
                    if (!_Temps.ContainsKey(t.TemplateName))
                    {
                        _Temps.TryAdd(t.TemplateName, t);
                    }
                }

                // Reached only when every row was added without error, so a failure leaves the
                // flag false and the next lookup retries the full load.
                isInitial = true;
                #endregion
            }
            catch (Exception e)
            {
                // The exception is swallowed, so callers continue with whatever the partial cache
                // holds.
                isInitial = false;
                log.Error("Lỗi khi khởi tạo mẫu, kiểm tra lại tên mẫu có null hay không ", e);
            }

            // Elapsed time since the start, written to the log in milliseconds.
            var rong = DateTime.Now - start;
            log.Info("finish Initial all static template ||" + rong.TotalMilliseconds);

        }

        /// <summary>
        /// Returns the registration row for a company and pattern, reading the cache first and the
        /// register-template service on a miss. Rows are cached only when both the row and its
        /// InvoiceTemp exist. Every failure, including not found, leaves as a new exception with a
        /// generic message.
        /// </summary>
        public static RegisterTemp GetRegister(string invPattern, int comId)
        {
            try
            {
                // Same key format as GetTempName, for example comId 7 and pattern "P1" give
                // "7$P1".
                var registerKey = comId + "$" + invPattern;
                // Guards against use before Initial has created the dictionary.
                if (_RegisTemps == null)
                    _RegisTemps = new ConcurrentDictionary<string, RegisterTemp>();
                if (_RegisTemps.Keys.Contains(registerKey))
                {
                    return _RegisTemps[registerKey];
                }
                else
                {
                    IRegisterTempService registerTempService = FX.Core.IoC.Resolve<IRegisterTempService>();
                    // Takes the first matching row; if several registrations share a company and
                    // pattern, which one is returned depends on query order.
                    RegisterTemp register = registerTempService.Query.Where(tp => tp.ComId == comId && tp.InvPattern == invPattern).FirstOrDefault();
                    if (register != null && register.InvoiceTemp != null)
                    {
                        // The row is added to the cache before being passed to UnbindSession, so
                        // the cached object and the returned one are the same instance.
                        _RegisTemps.TryAdd(registerKey, register);
                        registerTempService.UnbindSession(register);
                        return register;
                    }
                    else throw new Exception("Lỗi không tìm thấy RegisterTemp và  InvoiceTemp, Pattern =" + invPattern + " and companyID =" + comId + " is not support");
                }
            }
            catch (Exception e)
            {
                // Only the caught exception's InnerException is logged, and the new exception
                // below does not carry the original as its inner exception.
                log.Error("GetRegister" + e.InnerException);
                throw new Exception("IInvoiceService with Pattern =" + invPattern + " and companyID =" + comId + " is not support");
            }
        }
        /// <summary>
        /// Maps a pattern and company id to a template name through the registration's InvoiceTemp,
        /// caching the result under "comId$pattern". A null or empty name is not cached and causes
        /// an exception, and every failure is rethrown as a generic "not support" exception.
        /// </summary>
        public static string GetTempName(string InvPattern, int Comid)
        {
            try
            {
                var registerKey = Comid + "$" + InvPattern;

                // Guards against use before Initial has created the dictionary.
                if (_PatternTemp == null)
                    _PatternTemp = new ConcurrentDictionary<string, string>();
                // A cache hit skips the query, so a name cached here stays in use until Initial
                // replaces the dictionary.
                if (_PatternTemp.Keys.Contains(registerKey))
                {
                    return _PatternTemp[registerKey];
                }
                else
                {
                    IRegisterTempService registerTempService = FX.Core.IoC.Resolve<IRegisterTempService>();
                    // Projects straight to the template's name, so no registration object is
                    // loaded; FirstOrDefault yields null when no row matches.
                    string invTempName = registerTempService.Query.Where(registerTemp => registerTemp.ComId == Comid && registerTemp.InvPattern.Equals(InvPattern)).Select(invTemplate => invTemplate.InvoiceTemp.TemplateName).FirstOrDefault();
                    if (!string.IsNullOrEmpty(invTempName))
                    {
                        _PatternTemp.TryAdd(registerKey, invTempName);
                        return invTempName;
                    }
                    else throw new Exception("IInvoiceService with Pattern =" + InvPattern + " and companyID =" + Comid + " is not support");

                }

            }
            catch (Exception e)
            {
                // Only the message is logged; the new exception thrown next carries neither the
                // original type nor its stack.
                log.Error("GetTempName" + e.Message);
                throw new Exception("IInvoiceService with Pattern =" + InvPattern + " and companyID =" + Comid + " is not support");
            }
        }


        /// <summary>
        /// Resolves the invoice service whose type name is stored in the template's ServiceType.
        /// The cache is used first; on a miss the template is queried by exact name, cached and
        /// then used. The result is null when the resolved object is not an IInvoiceService.
        /// </summary>
        public static IInvoiceService GetServiceByTemp(string templateName)
        {
            // Lazy bulk load; this and the other lookups retry it on every call while it has not
            // yet succeeded.
            if (!isInitial) Initial();

            if (_Temps.Keys.Contains(templateName))
            {
                // Type.GetType with a string resolves only assembly-qualified names or types in
                // the calling or core assembly; when it yields null, the container call receives
                // null.
                return
                    FX.Core.IoC.Resolve(
                        Type.GetType(_Temps[templateName].ServiceType)) as IInvoiceService;
            }
            else
            {

                IInvTemplateService iInvServ = FX.Core.IoC.Resolve<IInvTemplateService>();
                var temp =
                        iInvServ.Query.Where(o => o.TemplateName.Equals(templateName))
                            .Select(
                                    o => new InvTemplate()
                                    {
                                        Id = o.Id,
                                        TemplateName = o.TemplateName,
                                        IGenerator = o.IGenerator,
                                        InvoiceType = o.InvoiceType,
                                        IViewer = o.IViewer,
                                        ServiceType = o.ServiceType,
                                        InvoiceView = o.InvoiceView,
                                        InvCateID=o.InvCateID,
                                        InvCateName=o.InvCateName
                                    })
                            .FirstOrDefault();
                if (temp != null)
                {
                    // TryAdd does nothing if another thread cached the same name first; the
                    // indexer below then returns that thread's copy.
                    _Temps.TryAdd(temp.TemplateName, temp);

                    return
                    FX.Core.IoC.Resolve(
                        Type.GetType(_Temps[templateName].ServiceType)) as IInvoiceService;
                }

                else throw new Exception("IInvoiceService with TempName =" + templateName + " is not support");
            }

        }

        /// <summary>
        /// Returns the cached template for a name, making sure its XsltFile is loaded. Cached
        /// templates from Initial lack XsltFile, so the first request per name runs a second query
        /// and writes the field into the shared cached object, which all later callers see. Unknown
        /// names are queried with XsltFile included and cached, or cause an exception.
        /// </summary>
        public static InvTemplate GetTemplateByName(string templateName)
        {

            if (!isInitial) Initial();
            // Resolved up front because both branches may query templates.
            IInvTemplateService iInvServ = FX.Core.IoC.Resolve<IInvTemplateService>();
            if (_Temps.Keys.Contains(templateName))
            {
                // A null XsltFile means either not yet loaded or null in storage; in the latter
                // case this query repeats on every call.
                if (_Temps[templateName].XsltFile == null)
                {
                    var tempXsft =
                        iInvServ.Query.Where(o => o.TemplateName.Equals(templateName))
                            .Select(
                                    o => new InvTemplate()
                                    {
                                        Id = o.Id,
                                        TemplateName = o.TemplateName,
                                        IGenerator = o.IGenerator,
                                        InvoiceType = o.InvoiceType,
                                        IViewer = o.IViewer,
                                        ServiceType = o.ServiceType,
                                        InvoiceView = o.InvoiceView,
                                        InvCateID=o.InvCateID,
                                        InvCateName=o.InvCateName,
                                        XsltFile = o.XsltFile
                                    })
                            .FirstOrDefault();
                    // Only XsltFile is copied; the other fields of the freshly queried object are
                    // discarded and the cached instance is kept.
                    if (tempXsft != null) _Temps[templateName].XsltFile = tempXsft.XsltFile;
                }

                return _Temps[templateName];
            }
            else
            {

                // This projection includes XsltFile, so templates first cached on this path do not
                // need the second query above.
                var temp =
                        iInvServ.Query.Where(o => o.TemplateName.Equals(templateName))
                            .Select(
                                    o => new InvTemplate()
                                    {
                                        Id = o.Id,
                                        TemplateName = o.TemplateName,
                                        IGenerator = o.IGenerator,
                                        InvoiceType = o.InvoiceType,
                                        IViewer = o.IViewer,
                                        ServiceType = o.ServiceType,
                                        InvoiceView = o.InvoiceView,
                                        InvCateID=o.InvCateID,
                                        InvCateName=o.InvCateName,
                                        XsltFile = o.XsltFile
                                    })
                            .FirstOrDefault();
                if (temp != null)
                {
                    _Temps.TryAdd(temp.TemplateName, temp);

                    // Reads back through the cache rather than returning temp, so a concurrently
                    // added entry wins.
                    return _Temps[templateName];
                }

                else throw new Exception("InvTemplate with TempName =" + templateName + " is not support");
            }

        }
        /// <summary>
        /// Same as GetTemplateByName, but the template name is first resolved from the pattern and
        /// company through GetTempName, which throws if no registration matches.
        /// </summary>
        public static InvTemplate GetTemplateByPattern(string InvPattern, int Comid)
        {

            if (!isInitial) Initial();
            IInvTemplateService iInvServ = FX.Core.IoC.Resolve<IInvTemplateService>();
            // A failure here surfaces as GetTempName's generic exception before any template query
            // runs.
            var tempName = GetTempName(InvPattern, Comid);
            if (_Temps.Keys.Contains(tempName))
            {
                if (_Temps[tempName].XsltFile == null)
                {
                    var tempXsft =
                        iInvServ.Query.Where(o => o.TemplateName.Equals(tempName))
                            .Select(
                                    o => new InvTemplate()
                                    {
                                        Id = o.Id,
                                        TemplateName = o.TemplateName,
                                        IGenerator = o.IGenerator,
                                        InvoiceType = o.InvoiceType,
                                        IViewer = o.IViewer,
                                        ServiceType = o.ServiceType,
                                        InvoiceView = o.InvoiceView,
                                        InvCateID=o.InvCateID,
                                        InvCateName=o.InvCateName,
                                        XsltFile = o.XsltFile
                                    })
                            .FirstOrDefault();
                    // Writes the loaded XSLT into the shared cached template, so later calls by
                    // name or pattern skip this query.
                    if (tempXsft != null) _Temps[tempName].XsltFile = tempXsft.XsltFile;
                }

                return _Temps[tempName];
            }
            else
            {

                var temp =
                        iInvServ.Query.Where(o => o.TemplateName.Equals(tempName))
                            .Select(
                                    o => new InvTemplate()
                                    {
                                        Id = o.Id,
                                        TemplateName = o.TemplateName,
                                        IGenerator = o.IGenerator,
                                        InvoiceType = o.InvoiceType,
                                        IViewer = o.IViewer,
                                        ServiceType = o.ServiceType,
                                        InvoiceView = o.InvoiceView,
                                        InvCateID=o.InvCateID,
                                        InvCateName=o.InvCateName,
                                        XsltFile = o.XsltFile
                                    })
                            .FirstOrDefault();
                if (temp != null)
                {
                    _Temps.TryAdd(temp.TemplateName, temp);

                    return _Temps[tempName];
                }

                else throw new Exception("InvTemplate with Pattern =" + InvPattern + "ComID=" + Comid + " is not support");
            }

        }

        /// <summary>
        /// Two-step lookup: pattern and company to template name, then name to service; errors from
        /// either step propagate to the caller.
        /// </summary>
        public static IInvoiceService GetService(string InvPattern, int Comid)
        {
            var tempName = GetTempName(InvPattern, Comid);
            return GetServiceByTemp(tempName);
        }


        /// <summary>
        /// Turns the template's InvoiceType string into a Type. The name must already be cached; an
        /// unknown name throws KeyNotFoundException, and an unresolvable type string yields null.
        /// </summary>
        public static Type GetInvoiceTypeByTemp(string templateName)
        {
            if (!isInitial) Initial();
            return Type.GetType(_Temps[templateName].InvoiceType);

        }

        /// <summary>
        /// Creates an invoice object of the template's type using its public parameterless
        /// constructor; a null type from GetInvoiceType makes CreateInstance throw.
        /// </summary>
        public static IInvoice NewInstance(string InvPattern, int comid)
        {
            var invoiceType = GetInvoiceType(InvPattern, comid);
            return (IInvoice)Activator.CreateInstance(invoiceType);
        }

        /// <summary>
        /// Resolves the invoice type for a pattern and company, querying and caching the template
        /// when its name is not yet in the template cache.
        /// </summary>
        public static Type GetInvoiceType(string InvPattern, int ComId)
        {
            var tempName = GetTempName(InvPattern, ComId);
            if (!isInitial) Initial();
            if (_Temps.Keys.Contains(tempName)) return GetInvoiceTypeByTemp(tempName);
            else
            {
                IInvTemplateService iInvServ = FX.Core.IoC.Resolve<IInvTemplateService>();
                var temp = iInvServ.Query.Where(o => o.TemplateName.Equals(tempName))
                            .Select(
                                    o => new InvTemplate()
                                    {
                                        Id = o.Id,
                                        TemplateName = o.TemplateName,
                                        IGenerator = o.IGenerator,
                                        InvoiceType = o.InvoiceType,
                                        IViewer = o.IViewer,
                                        ServiceType = o.ServiceType,
                                        InvoiceView = o.InvoiceView,
                                        InvCateID=o.InvCateID,
                                        InvCateName=o.InvCateName,
                                        XsltFile = o.XsltFile
                                    })
                            .FirstOrDefault();
                if (temp != null)
                {
                    _Temps.TryAdd(temp.TemplateName, temp);
                    // Unlike the cached branch, this converts the type name directly rather than
                    // going through GetInvoiceTypeByTemp.
                    return Type.GetType(_Temps[tempName].InvoiceType);
                }
                else throw new Exception("InvoieType with Pattern =" + InvPattern + " and companyID =" + ComId + " is not Found");
            }
        }

        /// <summary>
        /// Returns the template's InvoiceView value; the name must already be cached or the indexer
        /// throws KeyNotFoundException.
        /// </summary>
        public static string GetViewByTemp(string templateName)
        {

            return _Temps[templateName].InvoiceView;

        }

        /// <summary>
        /// Does not call Initial; on a cold cache the lookup falls through to the query branch and
        /// caches just this one template.
        /// </summary>
        public static string GetView(string mPattern, int comid)
        {
            var tempName = GetTempName(mPattern, comid);
            if (_Temps.Keys.Contains(tempName)) return GetViewByTemp(tempName);
            else
            {
                IInvTemplateService iInvServ = FX.Core.IoC.Resolve<IInvTemplateService>();
                var temp = iInvServ.Query.Where(o => o.TemplateName.Equals(tempName))
                            .Select(
                                    o => new InvTemplate()
                                    {
                                        Id = o.Id,
                                        TemplateName = o.TemplateName,
                                        IGenerator = o.IGenerator,
                                        InvoiceType = o.InvoiceType,
                                        IViewer = o.IViewer,
                                        ServiceType = o.ServiceType,
                                        InvoiceView = o.InvoiceView,
                                        InvCateID=o.InvCateID,
                                        InvCateName=o.InvCateName
                                    })
                            .FirstOrDefault();

                if (temp != null)
                {
                    _Temps.TryAdd(temp.TemplateName, temp);

                    return GetViewByTemp(tempName);
                }
                else throw new Exception("IInvoiceService with Pattern =" + mPattern + " and companyid =" + comid + " is not support");
            }

        }

        /// <summary>
        /// Resolves the template's generator type through the container. Any failure on the way,
        /// including an unknown pattern or template, is logged and replaced by the container's
        /// default IGeneratorINV, so callers never see an exception from this method except from
        /// the fallback resolve itself.
        /// </summary>
        public static IGeneratorINV GetGenerator(string mPattern, int comid)
        {

            try
            {
                if (!isInitial) Initial();
                var tempName = GetTempName(mPattern, comid);
                if (_Temps.Keys.Contains(tempName))
                {

                    return FX.Core.IoC.Resolve(Type.GetType(_Temps[tempName].IGenerator)) as
                        IGeneratorINV;
                }
                else
                {
                    IInvTemplateService iInvServ = FX.Core.IoC.Resolve<IInvTemplateService>();
                    var temp = iInvServ.Query.Where(o => o.TemplateName.Equals(tempName))
                            .Select(
                                    o => new InvTemplate()
                                    {
                                        Id = o.Id,
                                        TemplateName = o.TemplateName,
                                        IGenerator = o.IGenerator,
                                        InvoiceType = o.InvoiceType,
                                        IViewer = o.IViewer,
                                        ServiceType = o.ServiceType,
                                        InvoiceView = o.InvoiceView,
                                        InvCateID=o.InvCateID,
                                        InvCateName=o.InvCateName
                                    })
                            .FirstOrDefault();
                    if (temp != null)
                    {
                        _Temps.TryAdd(temp.TemplateName, temp);
                        return FX.Core.IoC.Resolve(Type.GetType(_Temps[tempName].IGenerator)) as IGeneratorINV;
                    }
                    // This throw is caught just below, so it only selects the default generator.
                    throw new Exception("IGeneratorINV with Pattern =" + mPattern + " and companyID =" + comid + " is not support");
                }

            }
            catch (Exception e)
            {
                // Logs the inner exception, which is null for exceptions created in this method,
                // such as the not-supported one above.
                log.Error(e.InnerException);
                return FX.Core.IoC.Resolve<IGeneratorINV>();
            }
        }
        /// <summary>
        /// Resolves a deliverer from an assembly-qualified or resolvable type name, falling back to
        /// the container's default IDeliver when that fails.
        /// </summary>
        public static IDeliver GetDeliver(string TypeName)
        {
            try
            {
                return FX.Core.IoC.Resolve(Type.GetType(TypeName)) as IDeliver;

            }
            catch (Exception e)
            {
                log.Error(e.InnerException);
                return FX.Core.IoC.Resolve<IDeliver>();
            }
        }
        /// <summary>
        /// Template-name variant of GetGenerator; a name missing from the cache throws
        /// KeyNotFoundException inside the try, so it falls back to the default generator without
        /// querying.
        /// </summary>
        public static IGeneratorINV GetGenerator(string tempName)
        {

            try
            {
                if (!isInitial) Initial();
                return FX.Core.IoC.Resolve(Type.GetType(_Temps[tempName].IGenerator)) as IGeneratorINV;



            }
            catch (Exception e)
            {
                log.Error(e.InnerException);
                return FX.Core.IoC.Resolve<IGeneratorINV>();
            }
        }

        /// <summary>
        /// Resolves the template's viewer and stamps it with the template name. Unlike the other
        /// lookups it does not query templates on a cache miss; a missing template, like any other
        /// error, yields the container's default IViewer instead.
        /// </summary>
        public static IViewer GetViewer(string mPattern, int comid)
        {
            IViewer viewer;
            // Built outside the try so the catch block can look up the template name cached for
            // this pattern.
            var registerKey = comid + "$" + mPattern;
            try
            {
                var tempName = GetTempName(mPattern, comid);
                if (!isInitial) Initial();
                if (_Temps.Keys.Contains(tempName))
                {
                    viewer = FX.Core.IoC.Resolve(Type.GetType(_Temps[tempName].IViewer)) as
                        IViewer;
                    // The viewer is told which template it serves; a null from the "as" cast makes
                    // this line throw, which also sends control to the fallback.
                    viewer.TempName = tempName;
                    return viewer;
                }
                else
                {
                    throw new Exception("IViewer with Pattern =" + mPattern + " and companyID =" + comid + " is not support");
                }

            }
            catch (Exception e)
            {
                log.Error(e.InnerException);
                // The fallback viewer gets the template name only when GetTempName managed to
                // cache one for this key.
                viewer = FX.Core.IoC.Resolve<IViewer>();
                if (_PatternTemp != null & _PatternTemp.Keys.Contains(registerKey)) viewer.TempName = _PatternTemp[registerKey];
                return viewer;
            }
        }
        /// <summary>
        /// Name-based viewer lookup. It also never queries on a miss, and the fallback default
        /// viewer still receives the requested template name even when that template is unknown.
        /// </summary>
        public static IViewer GetViewer(string tempName)
        {
            IViewer viewer;
            try
            {
                if (!isInitial) Initial();
                if (_Temps.Keys.Contains(tempName))
                {
                    viewer = FX.Core.IoC.Resolve(Type.GetType(_Temps[tempName].IViewer)) as
                        IViewer;
                    viewer.TempName = tempName;
                    return viewer;
                }

                else throw new Exception("IViewer with TempName =" + tempName + " is not support");
            }
            catch (Exception e)
            {
                log.Error(e.InnerException);
                viewer = FX.Core.IoC.Resolve<IViewer>();
                // Keeps the caller's template name on the default viewer so that later work can
                // still refer to the requested template.
                viewer.TempName = tempName;
                return viewer;
            }
        }

    }
}
