/*
 * Fills FX.Core's Castle Windsor container with the EInvoice and identity services, the providers,
 * and the generators, viewers, delivers and certifier, each as transient so every Resolve builds a
 * new instance. Register has to run before any IoC.Resolve, which is why Program.Main calls it
 * first. CreateSchema rebuilds the database from the NHibernate mappings that the same
 * configuration file names.
 */
using System.Linq;
using Castle.MicroKernel.Registration;
using EInvoice.Core;
using EInvoice.Core.Launching;
using EInvoice.Core.Viewer;
using FX.Core;
using FX.Data;
using FX.Utils.EmailService;
using IdentityManagement.WebProviders;
using NHibernate.Tool.hbm2ddl;

namespace EInvoice.Example
{
    /// <summary>
    /// What the web app does at its start: registers the services, generators, delivers and
    /// repositories in FX.Core.IoC, each service on the NHibernate configuration file given.
    /// </summary>
    public static class Bootstrap
    {
        /// <summary>
        /// Passed to the membership and role providers as their applicationName constructor value.
        /// </summary>
        public const string ApplicationName = "EInvoice";

        public static void Register(string sessionFactoryConfigPath)
        {
            // Reads the log4net section of the application's own config file.
            log4net.Config.XmlConfigurator.Configure();
            var container = IoC.Container;
            // Castle matches this value to a constructor parameter by name, so a service only
            // receives the path if its parameter is named exactly sessionFactoryConfigPath.
            var cfg = Dependency.OnValue("sessionFactoryConfigPath", sessionFactoryConfigPath);
            var app = Dependency.OnValue("applicationName", ApplicationName);
            // The first scan keeps concrete classes in EInvoice.Core.ServiceImp that implement at
            // least one EInvoice.Core.IService interface, and registers each under itself and
            // every interface, so it resolves by either. The Type.GetType calls pass throwOnError
            // true, so a missing type stops registration here and is never registered as null. A
            // second Register call would add components already in the container, which Castle
            // Windsor rejects.
            container.Register(
                Classes.FromAssemblyContaining<InvServiceFactory>()
                    .Where(t => t.Namespace == "EInvoice.Core.ServiceImp" && !t.IsAbstract && t.GetInterfaces().Any(i => i.Namespace == "EInvoice.Core.IService"))
                    .WithServiceSelf().WithServiceAllInterfaces().Configure(c => c.DependsOn(cfg)).LifestyleTransient(),
                Component.For<EInvoice.Core.ServiceImp.CustomQueryServices>().DependsOn(cfg).LifestyleTransient(),
                Classes.FromAssemblyContaining<IdentityManagement.Service.userService>()
                    .Where(t => t.Namespace == "IdentityManagement.Service" && t.Name.EndsWith("Service"))
                    .WithServiceSelf().WithServiceAllInterfaces().Configure(c => c.DependsOn(cfg)).LifestyleTransient(),
                Component.For<IRBACMembershipProvider>().ImplementedBy<RBACMembershipProvider>().DependsOn(cfg, app).LifestyleTransient(),
                Component.For<IRBACRoleProvider>().ImplementedBy<RBACRoleProvider>().DependsOn(cfg, app).LifestyleTransient(),
                Component.For<IdentityManagement.Authorization.CaldarelAuthenticationBase>().ImplementedBy<IdentityManagement.Authorization.EInvoiceAuthentication>().LifestyleTransient(),
                Component.For<FXContext>().ImplementedBy<EInvoiceContext>().LifestyleTransient(),
                Component.For<IRepositoryINV>().ImplementedBy<DefaultRepository>().LifestyleTransient(),
                Component.For<IGetInvData>().ImplementedBy<GetInvData>().LifestyleTransient(),
                Component.For<IGeneratorINV, XMLGenerator>().ImplementedBy<XMLGenerator>().LifestyleTransient(),
                // the viewer that templates name (InvTemplate.IViewer), and the default one (InvServiceFactory.GetViewer)
                Component.For<IViewer, DefaultViewer>().ImplementedBy<DefaultViewer>().LifestyleTransient(),
                Component.For<IDeliver, DefaultDeliver>().ImplementedBy<DefaultDeliver>().LifestyleTransient(),
                // the other delivers, resolved by the type name in Config IDeliver (InvServiceFactory.GetDeliver)
                Component.For<SimpleDeliver>().DependsOn(Dependency.OnValue("TemplateDir", "MailTemplates")).LifestyleTransient(),
                Component.For<MergeEmailDeliver>().LifestyleTransient(),
                Component.For<ConfirmDeliver>().LifestyleTransient(),
                Component.For(System.Type.GetType("EInvoice.Core.Launching.PaymentDeliver, EInvoice.Core", true)).LifestyleTransient(),
                Component.For<ICertifyProvider, TaxCertifyProvider>().ImplementedBy<TaxCertifyProvider>().LifestyleTransient(),
                Component.For<IEmailTemplateEngine>().ImplementedBy<EmailTempGetFromDBEngine>().LifestyleTransient(),
                // the mail service is internal to EInvoice.Core: the web app names it by type, as here
                Component.For<IEmailService>().ImplementedBy(System.Type.GetType("EInvoice.Core.SendEmailDBService, EInvoice.Core", true)).LifestyleTransient());
        }

        /// <summary>Drops and creates the tables of every mapping.</summary>
        public static void CreateSchema(string sessionFactoryConfigPath)
        {
            // The first argument false keeps the DDL script off the console, and true executes it,
            // dropping any existing tables and their rows before creating them.
            new SchemaExport(NHibernateSessionManager.Instance.GetConfigurationFor(sessionFactoryConfigPath)).Create(false, true);
        }
    }
}
