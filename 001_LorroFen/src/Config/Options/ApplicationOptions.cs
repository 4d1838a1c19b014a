/*
 * Service-collection extension that sets console lifetime options to suppress the host's startup
 * and shutdown status messages.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LorroFen.Config.Options;

public static class ApplicationOptions
{
    public static void AddApplicationOptions(
        this IServiceCollection services)
    {
        services.Configure<ConsoleLifetimeOptions>(options =>
        {
            options.SuppressStatusMessages = true;
        });
    }
}
