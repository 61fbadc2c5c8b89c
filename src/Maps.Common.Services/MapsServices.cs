using System;
using System.Collections.Generic;

namespace Maps.Common.Services
{
    /// <summary>
    /// The application's service locator: the application registers each service under the
    /// type it is asked for by; an unregistered type gives null.
    /// </summary>
    public static class MapsServices
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static void Register<T>(T service) where T : class
        {
            services[typeof(T)] = service;
        }

        public static T GetService<T>() where T : class
        {
            return services.TryGetValue(typeof(T), out var service) ? (T)service : null;
        }
    }

    public interface ITranslationService
    {
        string Translate(string uid);
    }
}
