// Stand-in for the engine's licence server client. There is no licence server here: every key is
// refused.
namespace Ixdalin.Ace.LicClient.Framework
{
    public class LicenseKeyValue<T>
    {
        public string Key { get; set; }
        public T Value { get; set; }
    }

    public class LicenseResult<T>
    {
        public bool Success { get; set; }
        public LicenseKeyValue<T> Result { get; set; }
    }

    public interface ILicenseClient
    {
        bool IsInitialized { get; }
        void Initialize();
        LicenseResult<bool> GetKeyBoolValue(string key);
        LicenseResult<long> GetKeyLongValue(string key);
    }
}

namespace Ixdalin.Ace.LicClient.Native
{
    using Ixdalin.Ace.LicClient.Framework;

    public class LicenseClientAdapter : ILicenseClient
    {
        public bool IsInitialized { get; private set; }

        public void Initialize()
        {
            IsInitialized = true;
        }

        public LicenseResult<bool> GetKeyBoolValue(string key) => new LicenseResult<bool> { Success = false };

        public LicenseResult<long> GetKeyLongValue(string key) => new LicenseResult<long> { Success = false };
    }
}
