/*
 * Chooses one of the injected storage providers by matching its type name case-insensitively, and
 * otherwise falls back to the "LOCAL_AGENT" provider or the first one registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARRORA.Services.Storage
{
    public class StorageProviderFactory : IStorageProviderFactory
    {
        private readonly IEnumerable<IStorageProvider> _providers;

        public StorageProviderFactory(IEnumerable<IStorageProvider> providers)
        {
            _providers = providers;
        }

        public IStorageProvider GetProvider(string providerType)
        {
            var provider = _providers.FirstOrDefault(p => string.Equals(p.ProviderType, providerType, StringComparison.OrdinalIgnoreCase));
            // The fallback match is case-sensitive, unlike the lookup above, and First throws
            // InvalidOperationException when no providers were injected.
            if (provider == null)
            {
                // Fallback to the local agent provider if it exists
                return _providers.FirstOrDefault(p => p.ProviderType == "LOCAL_AGENT") ?? _providers.First();
            }
            return provider;
        }

        public IEnumerable<IStorageProvider> GetAllProviders()
        {
            return _providers;
        }
    }
}
