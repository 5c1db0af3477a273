/*
 * Registers TImplementation as a singleton at most once, then maps TInterface to that same
 * instance, so several interfaces registered this way share one object.
 */
using Microsoft.Extensions.DependencyInjection;

namespace WELROREL.User.Desktop.Extensions
{
    public static class ServiceExtensions
    {
        public static IServiceCollection AddForwardedSingleton<TInterface, TImplementation>(this IServiceCollection self)
            where TInterface : class
            where TImplementation : class, TInterface
        {
            // The check matches earlier registrations by implementation type.
            if (!self.Any(d => d.ImplementationType == typeof(TImplementation)))
            {
                self.AddSingleton<TImplementation>();
            }
            
            return self.AddSingleton<TInterface>(s => s.GetRequiredService<TImplementation>());
        }
    }
}
