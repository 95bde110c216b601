// Replacement of the Autofac.WebApi2 package (namespace Autofac.Integration.WebApi), which no registry here serves.
// Written from this project's callers (App_Start/AutoFacConfig.cs): RegisterApiControllers and the Web API
// dependency resolver, handing on to the Autofac package; one lifetime scope per request.
using Autofac.Builder;
using Autofac.Features.Scanning;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;

namespace Autofac.Integration.WebApi
{
    /// <summary>
    /// Registration of Web API controllers.
    /// </summary>
    public static class RegistrationExtensions
    {
        /// <summary>
        /// Registers every concrete IHttpController whose name ends with "Controller" in the given assemblies.
        /// </summary>
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterApiControllers(this ContainerBuilder builder, params Assembly[] controllerAssemblies)
        {
            return builder.RegisterAssemblyTypes(controllerAssemblies)
                .Where(t => typeof(IHttpController).IsAssignableFrom(t) && t.Name.EndsWith("Controller", StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Web API dependency resolver over an Autofac container.
    /// </summary>
    public class AutofacWebApiDependencyResolver : IDependencyResolver
    {
        private readonly ILifetimeScope container;
        private readonly AutofacWebApiDependencyScope rootScope;

        public AutofacWebApiDependencyResolver(ILifetimeScope container)
        {
            this.container = container ?? throw new ArgumentNullException(nameof(container));
            rootScope = new AutofacWebApiDependencyScope(container);
        }

        public object GetService(Type serviceType)
        {
            return rootScope.GetService(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return rootScope.GetServices(serviceType);
        }

        /// <summary>
        /// A new lifetime scope for one request; Web API disposes it when the request ends.
        /// </summary>
        public IDependencyScope BeginScope()
        {
            return new AutofacWebApiDependencyScope(container.BeginLifetimeScope("AutofacWebRequest"));
        }

        public void Dispose()
        {
            container.Dispose();
        }
    }

    /// <summary>
    /// Web API dependency scope over an Autofac lifetime scope.
    /// </summary>
    public class AutofacWebApiDependencyScope : IDependencyScope
    {
        private readonly ILifetimeScope scope;

        public AutofacWebApiDependencyScope(ILifetimeScope scope)
        {
            this.scope = scope;
        }

        public object GetService(Type serviceType)
        {
            return scope.ResolveOptional(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            if (!scope.IsRegistered(serviceType))
            {
                return Enumerable.Empty<object>();
            }
            return ((IEnumerable<object>)scope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).ToList();
        }

        public void Dispose()
        {
            scope.Dispose();
        }
    }
}
