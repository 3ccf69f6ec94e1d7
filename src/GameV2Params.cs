/*
 * Defines string constants so all code that uses these keys spells them the same way.
 */
namespace Brinonor.OilHunt2 {
    public class GameV2Params {

        public const string UsePlayerLevel = "UsePlayerLevel";
        public const string IsAnimating = "IsAnimating";
        public const string QuestUpdate = "QuestUpdate";
        public const string LastPlayerLevel = "LastPlayerLevel";
        /// <summary>
        /// The key text here differs from the constant's name.
        /// </summary>
        public const string DidLose = "DidPlayerLose";

    }
}
