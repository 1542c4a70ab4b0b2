/*
 * Two states for a rope: attached or detached.
 */
namespace RefuelingNozzle
{
    enum RopeState
    {
        Attached,
        Detached
    }
}
