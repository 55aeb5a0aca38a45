using System;
using System.Reflection;

namespace ExpressionEvaluator.Anonymous
{
    /// <summary>
    /// Anonymous argument that is used as an field on the generated anonymous class.
    /// </summary>
    internal class AnonymousArgument
    {
        /// <summary>
        /// The name is the text used inside the generated generic argument and field names.
        /// </summary>
        public string Name { get; private set; }

        public AnonymousArgument(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// Gets the name of the generic argument associated with this anonymous argument.
        /// </summary>
        public string GenericArgumentName
        {
            // For name "x" this gives "<x>j__TPar"; angle brackets keep it apart from any name
            // that can be written in code.
            get { return String.Format("<{0}>j__TPar", this.Name); }
        }

        /// <summary>
        /// Gets the name of the field where we hold the value that corresponds to the anonymous argument and generic argument.
        /// </summary>
        public string GenericFieldName
        {
            // For name "x" this gives "<x>i_Field".
            get { return String.Format("<{0}>i_Field", this.Name); }
        }
        
        /// <summary>
        /// Gets the generated anonymous type.
        /// </summary>
        public Type GeneratedType { get; private set; }
        /// <summary>
        /// The type and field are set after construction, once the anonymous class has been
        /// generated, and stay null until then.
        /// </summary>
        internal void AssignGeneratedType(Type generatedType)
        {
            this.GeneratedType = generatedType;
        }

        /// <summary>
        /// Gets the field on the anonymous class that should be accessed in expression.
        /// </summary>
        public FieldInfo Field { get; private set; }
        internal void AssignField(FieldInfo field)
        {
            this.Field = field;
        }
    }
}
