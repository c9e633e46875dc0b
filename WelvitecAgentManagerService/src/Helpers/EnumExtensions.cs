using static Welvitec.AgentManager.Service.Helpers.EnumHelper;

namespace Welvitec.AgentManager.Service.Helpers
{
    /// <summary>
    /// Extension methods for enum conversion in Agent Manager service
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// Converts the enum value to its integer string representation
        /// </summary>
        /// <typeparam name="T">Enum type</typeparam>
        /// <param name="enumValue">The enum value to convert</param>
        /// <returns>String representation of the underlying integer value</returns>
        public static string ToValueString<T>(this T enumValue) where T : Enum
        {
            // Convert.ToInt32 throws OverflowException for enums whose underlying type holds
            // values outside the int range, such as a ulong above int.MaxValue. For
            // NatsStatus.MissingFileError this returns "409", not the member name.
            return Convert.ToInt32(enumValue).ToString();
        }
    }
}
