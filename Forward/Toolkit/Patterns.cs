using System;

namespace Forward.Toolkit.Patterns
{
    /// <summary>
    /// A factory whose product is made by the lambda it is given.
    /// </summary>
    public class LambdaFactory<T>
    {
        private readonly Func<T> _create;

        public LambdaFactory(Func<T> create)
        {
            _create = create;
        }

        public T Create() => _create();
    }

    public class LambdaFactory<TArg, T>
    {
        private readonly Func<TArg, T> _create;

        public LambdaFactory(Func<TArg, T> create)
        {
            _create = create;
        }

        public T Create(TArg arg) => _create(arg);
    }
}
