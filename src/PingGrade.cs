/*
 * Defines five explicitly numbered grade values, Unknown through Down.
 */
namespace AionLauncher
{
    public enum PingGrade
    {
        /// <summary>
        /// Being zero, this is any default-initialized grade's value.
        /// </summary>
        Unknown = 0,
        Good = 1,
        Fair = 2,
        Poor = 3,
        Down = 4
    }
}
