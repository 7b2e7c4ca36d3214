/*
 * Extends FXContext with the company that the current request or call works for. CurrentCompany
 * has two paths: in a web request it reads the company from the session, looks it up by the site
 * URL when absent, and stores it back; outside a web request it loads it by the numeric group name
 * of the current user. The result is cached in an instance field, which SetCurrentCompany
 * overwrites directly.
 */
using System;
using System.Linq;
using FX.Core;
using IdentityManagement;
using System.Web;
using EInvoice.Core.Domain;
using IdentityManagement.Domain;
using IdentityManagement.Authorization;
using EInvoice.Core.IService;
using log4net;
using System.Web.SessionState;
using System.Runtime.Remoting.Messaging;
namespace EInvoice.Core
{
    public class EInvoiceContext : FXContext
    {



        private const string companySession = "CompanySession";

        private Company currentCompany;
        public Company CurrentCompany
        {
            get
            {
                if (HttpContext.Current != null)
                {
                    ILog log = LogManager.GetLogger(typeof(EInvoiceContext));
                    try
                    {
                        HttpSessionState currentSession = HttpContext.Current.Session;
                        if (currentSession != null)
                        {
                            // When a session exists, its value always replaces the cached field,
                            // so a company given to SetCurrentCompany holds only until the session
                            // is read.
                            currentCompany = currentSession[companySession] as Company;
                        }
                        if (currentCompany == null)
                        {
                            string currentDomain = CurrentSiteUrl;

                            var companyService = IoC.Resolve<ICompanyService>();
                            currentCompany = companyService.GetByDomain(currentDomain);
                            // Counting enumerates Config while the company is still attached, so
                            // those items are read before UnbindSession is called.
                            var intCount = currentCompany.Config.Count();
                            companyService.UnbindSession(currentCompany);
                        }
                        if (currentSession != null) HttpContext.Current.Session[companySession] = currentCompany;
                        
                    }
                    catch (Exception ex)
                    {


                        log.Error("EInvoiceContext " + ex);
                    }
                    return currentCompany;
                }
                else
                {
                    var c=(IFanxiPrincipal)CallContext.HostContext;
                    if (currentCompany == null && CurrentUser != null)
                    {
                        var companyService = IoC.Resolve<ICompanyService>();
                        int intComId = -1;
                        // Only a group name that parses to a non-negative int selects a company;
                        // for example, "12" loads company 12, while "abc" or "-1" leaves the field
                        // as it was.
                        if (int.TryParse(CurrentUser.GroupName, out intComId) && intComId >= 0) { 
                        currentCompany = companyService.Getbykey(intComId);
                        var config = IoC.Resolve<IConfigService>();
                        var intCount = currentCompany.Config.Count();
                        companyService.UnbindSession(currentCompany);
                        }
                    }
                    return currentCompany;
                }
            }
            
        }
        public void SetCurrentCompany(Company _company)
        {
            currentCompany = _company;
        }



    }
}
