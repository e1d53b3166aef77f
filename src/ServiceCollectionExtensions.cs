/*
 * Registers FeedbackService as the IFeedbackService implementation with a transient lifetime, so
 * each resolution builds a new instance from the context and cache service the container supplies.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.FeedbackService.Busines
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection RegisterFeedbackServiceComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddTransient<IFeedbackService, FeedbackService>();

            return services;
        }
    }
}
