/*
 * Factory contract that produces IBrokerConfigProvider instances without naming a concrete
 * implementation.
 */
namespace OBDALIA.MetaTrader.ExpertAdvisors.Authentication
{
    public interface IBrokerConfigProviderFactory
    {
        IBrokerConfigProvider Create();
    }
}
