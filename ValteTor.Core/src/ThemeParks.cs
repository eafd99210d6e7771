namespace ValteTor.Core
{
}
