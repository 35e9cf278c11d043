/*
 * Builds IndicatorInitializationParameters that carry only an indicator id. Current is a shared
 * builder with no id, and For returns a new builder holding the given id. The implicit conversion
 * turns a builder into parameters whose other fields keep their defaults.
 */
namespace OBDALIA.MetaTrader
{
    public class IndicatorInitializationParametersBuilder : IIndicatorParamBuilderIdentifier
    {
        private static readonly IndicatorInitializationParametersBuilder _current = new IndicatorInitializationParametersBuilder(null);

        private readonly string _indicatorUniqueId;

        private IndicatorInitializationParametersBuilder(string indicatorUniqueId)
        {
            _indicatorUniqueId = indicatorUniqueId;
        }

        public static IndicatorInitializationParametersBuilder Current
        {
            get { return _current; }
        }

        public IndicatorInitializationParametersBuilder For(string indicatorUniqueId)
        {
            return new IndicatorInitializationParametersBuilder(indicatorUniqueId);
        }

        /// <summary>
        /// Creates a fresh parameters object on every conversion, so converting Current yields a
        /// null IndicatorUniqueId.
        /// </summary>
        public static implicit operator IndicatorInitializationParameters(IndicatorInitializationParametersBuilder builder)
        {
            return new IndicatorInitializationParameters() { IndicatorUniqueId = builder._indicatorUniqueId };
        }
    }
}
