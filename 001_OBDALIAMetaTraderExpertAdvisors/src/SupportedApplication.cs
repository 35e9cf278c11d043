/*
 * Describes one application; when PremiumApplicationId is set, TCBrokerConfigProvider drops this
 * entry if the premium id is also granted.
 */
namespace OBDALIA.MetaTrader.ExpertAdvisors
{
    public class SupportedApplication
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string PageId { get; set; }
        public string AssociatedUserType { get; set; }
        public int? PremiumApplicationId { get; set; }
    }
}
