using System;
using System.Linq;
using System.Reflection.Emit;

namespace ExpressionEvaluator.Anonymous
{
    /// <summary>
    /// Helper class which hold all information related to anonymous function parameters
    /// </summary>
    internal class AnonymousArgumentProcessor
    {
        AnonymousArgument[] _Arguments;

        /// <summary>
        /// Constructor for <see cref="AnonymousArgumentProcessor"/>
        /// </summary>
        public AnonymousArgumentProcessor(params string[] arguments)
        {
            // One AnonymousArgument per name, kept in the given order; the indexer, the generic
            // names and the generated types all rely on this order.
            _Arguments = arguments.Select(item=> new AnonymousArgument(item)).ToArray();
        }

        /// <summary>
        /// Returns place holders name for generic parameters. This is used to define name for generic parameters
        /// </summary>
        public String[] GetGenericParametersNames()
        {
            return _Arguments.Select(item => item.GenericArgumentName).ToArray();
        }

        /// <summary>
        /// Returns parameter at index position
        /// </summary>
        public AnonymousArgument this[int index]
        {
            get
            {
                return _Arguments[index];
            }
        }

        /// <summary>
        /// Assign generic specification for each anonymous parameters
        /// </summary>
        internal void AssignGenericParameters(GenericTypeParameterBuilder[] genericTypes)
        {
            // The genericTypes array must line up with the arguments by position and be at least
            // as long, or the indexing throws.
            for (int x = 0; x < _Arguments.Length; x++)
                _Arguments[x].AssignGeneratedType(genericTypes[x]);
        }

        /// <summary>
        /// Assign regular .net field informations to each each parameters
        /// </summary>
        internal void AssignFields(Func<AnonymousArgument, FieldBuilder> assignFunction)
        {
            // The assign function is called once per argument, in declaration order, and each
            // resulting field is stored back on that argument.
            foreach (var arg in _Arguments)
                arg.AssignField(assignFunction(arg));
        }

        /// <summary>
        /// Returns generics typed of each anonymous functon parameters
        /// </summary>
        internal Type[] GetGenericsParameters()
        {
            // This only gives the real generated types after AssignGenericParameters has run.
            return _Arguments.Select(item => item.GeneratedType).ToArray();
        }
    }
}
