/*
 * Internal lookup that returns initialization parameters for an indicator by its unique id.
 */
namespace OBDALIA.MetaTrader
{
    internal interface IIndicatorParametersProvider
    {
        IndicatorInitializationParameters GetInitializationParameters(string indicatorUniqueId);
    }
}
