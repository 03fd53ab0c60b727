namespace Fenbeno.Connectors.SelriTo.Configuration
{
    /// <summary>
    /// This class is intended to be used a base class for the proxy classes to be used by Castle DynamicProxy
    /// It will construct and return a proxy instance over any child of this class.
    /// </summary>
    public abstract class AbstractProxyCapableBase<T> where T : class
    {
        protected abstract T Instance();

        /// <summary>
        /// The cast is safe as long as GenerateProxyBase returns a proxy of Instance().
        /// </summary>
        public T GenerateProxy()
        {
            return (T) GenerateProxyBase();
        }

        protected virtual object GenerateProxyBase()
        {
            // The proxy wraps the instance returned by Instance(), so intercepted reads are
            // forwarded to it.
            return ProxyFactory.CreateClassProxyWithTarget(Instance());
        }
    }
}
