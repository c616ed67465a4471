// Stand-in for the Dynamics 365 organization service's plug-in pipeline, which can't be had here: it
// hands a plug-in its execution context, the in-memory organization service and a tracing service.
using System;
using Microsoft.Xrm.Sdk;

namespace OrganizationStandIn
{
    public class PluginExecution : IServiceProvider, IOrganizationServiceFactory, ITracingService
    {
        private readonly IPluginExecutionContext context;
        private readonly IOrganizationService service;

        private PluginExecution(IPluginExecutionContext context, IOrganizationService service)
        {
            this.context = context;
            this.service = service;
        }

        /// <summary>
        /// Runs the plug-in for a message on a target, an Entity or an EntityReference, with the
        /// pre-entity image under its name when one is given.
        /// </summary>
        public static void Run(IPlugin plugin, IOrganizationService service, string messageName, object target, string preImageName = null, Entity preImage = null)
        {
            var context = new RemoteExecutionContext
            {
                MessageName = messageName,
                PrimaryEntityName = target is Entity entity ? entity.LogicalName : ((EntityReference)target).LogicalName,
                UserId = Guid.NewGuid()
            };
            context.InputParameters["Target"] = target;
            if (preImageName != null)
            {
                context.PreEntityImages[preImageName] = preImage;
            }
            plugin.Execute(new PluginExecution(context, service));
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext))
            {
                return context;
            }
            if (serviceType == typeof(IOrganizationServiceFactory) || serviceType == typeof(ITracingService))
            {
                return this;
            }
            throw new NotSupportedException(serviceType.Name);
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return service;
        }

        public void Trace(string format, params object[] args)
        {
            Console.WriteLine("trace: " + (args.Length == 0 ? format : string.Format(format, args)));
        }
    }
}
