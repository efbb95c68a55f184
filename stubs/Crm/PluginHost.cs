// Plain stand-in for the Dynamics CRM host's plug-in pipeline: the execution context, the
// service factory, a tracing service that prints each line, and the IServiceProvider handed to
// IPlugin.Execute.
using System;
using Microsoft.Xrm.Sdk;

namespace Crm
{
    public class PluginContext : IPluginExecutionContext
    {
        public PluginContext(Guid userId, string messageName, Entity target)
        {
            Depth = 1;
            UserId = userId;
            InitiatingUserId = userId;
            MessageName = messageName;
            PrimaryEntityName = target.LogicalName;
            PrimaryEntityId = target.Id;
            InputParameters = new ParameterCollection { { "Target", target } };
            OutputParameters = new ParameterCollection();
            SharedVariables = new ParameterCollection();
            PreEntityImages = new EntityImageCollection();
            PostEntityImages = new EntityImageCollection();
        }

        public int Mode { get; set; }
        public int IsolationMode { get; set; }
        public int Depth { get; set; }
        public string MessageName { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; }
        public ParameterCollection InputParameters { get; set; }
        public ParameterCollection OutputParameters { get; set; }
        public ParameterCollection SharedVariables { get; set; }
        public Guid UserId { get; set; }
        public Guid InitiatingUserId { get; set; }
        public Guid BusinessUnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public EntityImageCollection PreEntityImages { get; set; }
        public EntityImageCollection PostEntityImages { get; set; }
        public EntityReference OwningExtension { get; set; }
        public Guid CorrelationId { get; set; }
        public bool IsExecutingOffline { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public bool IsInTransaction { get; set; }
        public Guid OperationId { get; set; }
        public DateTime OperationCreatedOn { get; set; }
        public int Stage { get; set; }
        public IPluginExecutionContext ParentContext { get; set; }
    }

    public class TracingService : ITracingService
    {
        public void Trace(string format, params object[] args)
        {
            Console.WriteLine(args == null || args.Length == 0 ? format : String.Format(format, args));
        }
    }

    public class ServiceProvider : IServiceProvider, IOrganizationServiceFactory
    {
        private readonly OrganizationService _service;
        private readonly PluginContext _context;
        private readonly TracingService _tracing = new TracingService();

        public ServiceProvider(OrganizationService service, PluginContext context)
        {
            _service = service;
            _context = context;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext)) return _context;
            if (serviceType == typeof(IOrganizationServiceFactory)) return this;
            if (serviceType == typeof(ITracingService)) return _tracing;
            return null;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            // A null user id gives a service for the stub's own user here, whereas the real
            // factory treats null as the SYSTEM user; every user sees the same records, with no
            // security checks.
            return _service.As(userId ?? _service.UserId);
        }
    }
}
