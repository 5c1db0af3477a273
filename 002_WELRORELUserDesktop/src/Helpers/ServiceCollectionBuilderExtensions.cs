/*
 * Registers a transient IBuilder that, on each Build call, builds a fresh service provider from
 * the parent collection plus the given parameter and resolves TTarget from it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using WELROREL.User.Desktop.Adapters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace WELROREL.User.Desktop.Helpers;

public static class ServiceCollectionBuilderExtensions
{
	public static void AddBuilder<TTarget, TParameter>(this ServiceCollection self)
	{
		self.AddTransient(typeof(IBuilder<TTarget, TParameter>), services => new ServiceBuilder<TTarget, TParameter>(self, services));
	}

	private class ServiceBuilder<TTarget, TParameter> : IBuilder<TTarget, TParameter>
	{
		private ServiceCollection _Parent;
		private IServiceProvider _Services;

		public ServiceBuilder(ServiceCollection parent, IServiceProvider services)
		{
			_Parent = parent;
			_Services = services;
		}

		public TTarget Build(TParameter parameter)
		{
			ServiceCollection target = [];
			// The parent collection is read at Build time, so registrations added after AddBuilder
			// are included.
			target.Add(_Parent.Select(d => AdjustDescriptor(d, _Services)));
			// Registered last, so resolving TParameter yields this value over any earlier
			// registration.
			target.AddSingleton(typeof(TParameter), parameter);
			return target.BuildServiceProvider().GetRequiredService<TTarget>();
		}

		private static ServiceDescriptor AdjustDescriptor(ServiceDescriptor descriptor, IServiceProvider services)
		{
			switch(descriptor.Lifetime)
			{
				case ServiceLifetime.Transient:
					return descriptor;
				case ServiceLifetime.Scoped:
					throw new ApplicationException("Scoped services cannot be used with builders.");
				// Singletons become instances resolved from the outer provider, so the inner
				// provider shares them. Every singleton is resolved, and created if needed, on
				// each Build.
				case ServiceLifetime.Singleton:
					if(descriptor.IsKeyedService)
					{
						return new ServiceDescriptor(descriptor.ServiceType, descriptor.ServiceKey, services.GetRequiredKeyedService(descriptor.ServiceType, descriptor.ServiceKey));
					}
					return new ServiceDescriptor(descriptor.ServiceType, services.GetRequiredService(descriptor.ServiceType));
				default:
					throw new UnreachableException();
			}
		}
	}
}
