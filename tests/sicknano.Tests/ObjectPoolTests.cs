/*
 * Checks the order in which ObjectPool hands out objects: first the one made at construction, then
 * the returned one, then a new one once both are taken.
 */
using Xunit;

namespace sicknano.Tests
{
    public class ObjectPoolTests
    {
        [Fact]
        public void HandsOutPrefilledThenReturnedThenNewObjects()
        {
            var pool = new ObjectPool<object>(1);
            var returned = new object();
            pool.ReturnObject(returned);

            var prefilled = pool.GetObject();
            Assert.NotSame(returned, prefilled);
            Assert.Same(returned, pool.GetObject());
            var made = pool.GetObject();
            Assert.NotNull(made);
            Assert.NotSame(prefilled, made);
            Assert.NotSame(returned, made);
        }
    }
}
