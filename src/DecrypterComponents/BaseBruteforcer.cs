/*
 * Base of a variant's key bruteforcer. HildaCrypt has none and passes null to the runner.
 */
namespace DecrypterComponents
{
    public abstract class BaseBruteforcer
    {
    }
}
