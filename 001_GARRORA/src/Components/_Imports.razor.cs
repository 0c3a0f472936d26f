/*
 * Declares an empty class whose protected Execute method has no body.
 */
namespace GARRORA.Components;
public class _Imports
{
    protected void Execute()
    {
    }
}
