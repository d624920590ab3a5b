namespace FenteZo.Core.Scripting
{
    /// <summary>
    /// A named variable carrying its <see cref="VariableType"/> and current value.
    /// </summary>
    public class TypedVariable
    {
        /// <summary>Variable name as it will be emitted in the C# source.</summary>
        public string Name { get; }

        /// <summary>Statically-inferred type. May be <see cref="VariableType.Unknown"/>.</summary>
        public VariableType Type { get; set; }

        /// <summary>Optional initial value.</summary>
        public object Value { get; set; }

        /// <summary>
        /// No validation is done: name and value may be null.
        /// </summary>
        public TypedVariable(string name, VariableType type, object value = null)
        {
            Name  = name;
            Type  = type;
            Value = value;
        }

        /// <summary>
        /// Infer a <see cref="VariableType"/> from a literal C# value.
        /// </summary>
        public static VariableType Infer(object value)
        {
            // Only exact boxed bool, int, float, double and string match. Values such as long,
            // decimal, char or null give Unknown.
            return value switch
            {
                bool    => VariableType.Boolean,
                int     => VariableType.Number,
                float   => VariableType.Number,
                double  => VariableType.Number,
                string  => VariableType.String,
                _       => VariableType.Unknown
            };
        }

        /// <summary>Synonym kept for readability at call-sites that have a literal node.</summary>
        public static VariableType InferFromLiteral(object literal) => Infer(literal);
    }
}
