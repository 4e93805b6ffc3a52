/*
 * Declares a class whose one method, Execute, has an empty body.
 */
namespace Ixvotix.Frontend.Web.Components;

public class _Imports
{
    protected void Execute()
    {
    }
}
