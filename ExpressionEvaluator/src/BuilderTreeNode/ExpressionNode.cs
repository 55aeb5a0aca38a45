/*
 * Converts one parsed node into a LINQ expression tree. When an operator is set, both children are
 * built, mismatched numeric types are widened using a static rank table, and the operator's
 * delegate joins them. Without an operator, the idents are read as a numeric literal, a keyword
 * constant, or a dotted path. A path starts at a lambda parameter or at a type found through the
 * tree's lookup namespaces and assemblies, and its child nodes, which must be opaque nodes, then
 * apply calls or indexes to the result in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExpressionEvaluator.Expceptions;
using System.Linq.Expressions;
using System.Reflection;
using ExpressionEvaluator.Extended;
using ExpressionEvaluator.Anonymous;

namespace ExpressionEvaluator.BuilderTreeNode
{
    internal class ExpressionNode : BuilderTreeNodeBase
    {
        /// <summary>
        /// Group of well known language key word that represent special primitive constants.
        /// </summary>
        const string cNullValue = "null";

        /// <summary>
        /// Keyed by lower-case text. The lookup lowers the ident, so "True" or "NULL" also match,
        /// but only when the node holds a single ident.
        /// </summary>
        static Dictionary<String, Expression> WellKnownConstants;

        /// <summary>
        /// Widening rank for binary operands of different types: the operand with the lower rank is
        /// converted to the other's type. For example, Int32 (5) plus Double (9) converts the Int32
        /// side to Double. Boolean and Byte share rank 1, and on equal ranks the left side is
        /// converted.
        /// </summary>
        static Dictionary<Type, Int32> TypeCompareValuesTable;
        
        static ExpressionNode()
        {
            /*!!!! SYNCHRONIZE WellKnownConstants CHANGE WITH WellKnownConstants CONST ABOVE !!!!!*/
            WellKnownConstants = new Dictionary<String, Expression>(3);
            // Expression.Constant(null) is typed as Object, so a binary operator against null
            // skips the widening step in GetExpression.
            WellKnownConstants.Add(cNullValue, Expression.Constant(null));            
            WellKnownConstants.Add("true", Expression.Constant(true));            
            WellKnownConstants.Add("false", Expression.Constant(false));

            TypeCompareValuesTable = new Dictionary<Type, Int32>();
            TypeCompareValuesTable.Add(typeof(Boolean), 1);
            TypeCompareValuesTable.Add(typeof(Byte), 1);
            TypeCompareValuesTable.Add(typeof(UInt16), 2);
            TypeCompareValuesTable.Add(typeof(Int16), 3);
            TypeCompareValuesTable.Add(typeof(UInt32), 4);
            TypeCompareValuesTable.Add(typeof(Int32), 5);
            TypeCompareValuesTable.Add(typeof(UInt64), 6);
            TypeCompareValuesTable.Add(typeof(Int64), 7);
            TypeCompareValuesTable.Add(typeof(Single), 8);
            TypeCompareValuesTable.Add(typeof(Double), 9);
        }

        /// <summary>
        /// Operator for current node.
        /// </summary>
        public ExpressionOperator Operator
        {
            get;
            internal set;
        }

        /// <summary>
        /// Operator code block for current node.
        /// </summary>
        public CodeBlock OperatorCodeBlock
        {
            get;
            internal set;
        }

        /// <summary>
        /// Method for setting operator in node.
        /// </summary>
        /// <param name="op">Operator instance.</param>
        /// <param name="opCodeBlock">code block for debug</param>
        public void SetOperator(ExpressionOperator op, CodeBlock opCodeBlock)
        {
            this.Operator = op;
            this.OperatorCodeBlock = opCodeBlock;            
        }

        /// <summary>
        /// Method move last ident form top node to sub node.
        /// </summary>
        /// <param name="node">New sub node</param>
        public bool MoveLastIdentToFunction(FunctionOrPropertyNode node)
        {
            // Needs more than two idents: the name to move, the dot before it and at least one
            // ident that stays. For example, [a, ., b] moves b to the function node, drops the dot
            // and leaves [a]. With two or fewer idents nothing changes and false is returned.
            if (this.Idents.Count > 2)
            {
                CodeBlock lastNode = this.Idents[this.Idents.Count - 1];

                this.Idents.Remove(lastNode);
                node.Idents.Add(lastNode);

                // remove last dot!
                this.Idents.RemoveAt(this.Idents.Count - 1);

                return true;
            }
            else return false;
        }

        /// <summary>
        /// With an operator the node needs at least two children, and only the first two are built.
        /// Without one, it resolves its own idents and then applies its children.
        /// </summary>
        public override Expression GetExpression(BuilderTree tree)
        {
            if (this.Operator != null)
            {
                Expression leftExpr = Nodes[0].GetExpression(tree);
                Expression rightExpr = Nodes[1].GetExpression(tree);

                // Widening happens only when the types differ and neither side is Object. An
                // Object operand is passed unchanged to the operator delegate, and any pair of
                // types outside the rank table throws EvalException at the operator's position.
                if( leftExpr.Type != rightExpr.Type && leftExpr.Type != typeof(Object) && rightExpr.Type != typeof(Object) )
                {
                    /*! cast data if left and right types are different and any object is not a object !*/
                    if (!TypeCompareValuesTable.ContainsKey(leftExpr.Type) || !TypeCompareValuesTable.ContainsKey(rightExpr.Type))
                        throw new EvalException(
                            String.Format(
                                "Cennot create binary expression for left type '{0} and right type '{1}' because type convert is unknown!",
                                leftExpr.Type, rightExpr.Type),
                            OperatorCodeBlock
                            );

                    // cast the simpliest value
                    if( TypeCompareValuesTable[leftExpr.Type] > TypeCompareValuesTable[rightExpr.Type])
                        rightExpr = Expression.Convert( rightExpr, leftExpr.Type );
                    else leftExpr = Expression.Convert( leftExpr, rightExpr.Type );
                }

                return Operator.BinaryExpression(leftExpr, rightExpr);
            }
            else
            {
                // No idents means the value comes from the first child, such as a bracketed
                // sub-expression. Otherwise the first ident decides: a leading digit or '-' makes
                // the whole node a number, and a single keyword becomes one of the shared
                // constants.
                if (Idents.Count == 0)
                    return Nodes[0].GetExpression(tree);
                else
                    if (IsDigit(Idents[0].Text))
                        return CreateNumberConstant();
                    else if (Idents.Count == 1 && WellKnownConstants.ContainsKey(Idents[0].Text.ToLower()))
                        return WellKnownConstants[Idents[0].Text.ToLower()];
                    else
                    {
                        /*! try to process with regular idents !*/
                        String currentName = String.Empty;
                        Expression result = null;
                        Type currentType = null;

                        // Even positions hold names and odd positions hold dots. Names are joined
                        // into currentName until a type resolves; after that, each name is a
                        // member access, static on currentType while result is null and on the
                        // instance result afterwards. For [p, ., Name] with a parameter p, x = 0
                        // finds p and sets currentType to its type, and x = 2 builds p.Name. For
                        // [System, ., Math, ., PI], if "System" matches no parameter or namespace
                        // type, x = 2 tries "System.Math" in the assemblies, and if that resolves,
                        // x = 4 reads the static PI.
                        for (int x = 0; x < Idents.Count; x++)
                            if (x % 2 == 1)
                                currentName += ".";
                            else
                                if (currentType == null)
                                {
                                    currentName += Idents[x].Text;

                                    if (x == 0)
                                    {
                                        // Parameters are searched before types, so a parameter
                                        // shadows a type of the same name. Only the first name is
                                        // tried as a parameter or through the namespaces; longer
                                        // prefixes go through the assemblies.
                                        result = FindParameter(tree, currentName);

                                        if (result == null)
                                            currentType = TryToFindTypeInRegisteredNamespaces(currentName, tree);
                                        else
                                        {
                                            // if parameter is found than set parameter type to
                                            // currentType and in next step process with property
                                            currentType = result.Type;
                                        }
                                    }
                                    else
                                        currentType = TryToFindTypeInRegisteredAssemblies(currentName, tree);
                                }
                                else if (result == null)
                                {
                                    result = GetPropertyOrFieldExpression(currentType, Idents[x].Text);
                                }
                                else result = Expression.PropertyOrField(result, Idents[x].Text);

                        // Each opaque child wraps the current value, on the instance result when
                        // there is one and otherwise statically on currentType. A call followed by
                        // an index is therefore applied left to right.
                        foreach (var node in Nodes)
                        {
                            if (node is OpaqueExpressionNode)
                            {
                                // thius is opaque expression node such as function eg. Call("Test");
                                // or index eg. [1]

                                if (result != null)
                                    result = (node as OpaqueExpressionNode).GetParentExpression(result, tree);
                                else
                                    result = (node as OpaqueExpressionNode).GetParentExpression(currentType, tree);
                            }
                            else
                                throw new EvalException(
                                        "SubNode of Expression should by only Opaque node (like function or index)",
                                        Idents[Idents.Count - 1]
                                        );
                        }

                        return result;
                    }
            }
        }

        /// <summary>
        /// Only the first character is checked, so "-5" counts as a number, and the text must not
        /// be empty.
        /// </summary>
        private bool IsDigit(string value)
        {
            return Char.IsDigit(value[0]) || value[0].ToString() == "-";
        }

        /// <summary>
        /// Example for int r = 5; Property in Expressio world is r.Size
        /// </summary>
        internal static Expression GetPropertyOrFieldExpression(Type type, string propertyOrField)
        {
            // A property wins over a field of the same name. The access is built with no instance,
            // so it suits only static members. When neither member exists, the null field is
            // passed on to MakeMemberAccess, which throws.
            PropertyInfo prop = type.GetProperty(propertyOrField);

            if (prop != null)
                return Expression.MakeMemberAccess(null, prop);
            else
            {
                FieldInfo field = type.GetField(propertyOrField);

                return Expression.MakeMemberAccess(null, field);
            }
        }

        /// <summary>
        /// Each registered namespace entry is used as a format pattern whose {0} receives the name;
        /// for example, "System.{0}" with "Math" gives "System.Math". Entries are tried in order
        /// and the first type found wins. Type.GetType is told not to throw, so a miss yields null.
        /// </summary>
        internal static Type TryToFindTypeInRegisteredNamespaces(String currentName, BuilderTree tree)
        {
            Type result;
            
            foreach (var ns in tree.LookupNamespaces)
            {
                result = Type.GetType(String.Format(ns, currentName), false);

                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Builds an assembly-qualified name "name, assembly" for each registered assembly, such as
        /// "System.Math, mscorlib", and returns the first type that loads, or null.
        /// </summary>
        internal static Type TryToFindTypeInRegisteredAssemblies(string currentName, BuilderTree tree)
        {
            Type result;            

            foreach (var ass in tree.LookupAssemblies)
            {
                result = Type.GetType(
                                String.Format("{0}, {1}", currentName, ass),
                                false
                                );

                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Matches by exact, case-sensitive name and returns the first such parameter. Returns null
        /// when the tree has no parameter list or no parameter matches.
        /// </summary>
        private ParameterExpression FindParameter(BuilderTree tree, String name)
        {
            if (tree.Parameters != null)
                return
                    tree.Parameters.Where(par => par.Name == name).
                    FirstOrDefault();

            // if any hit
            return null;
        }

        /// <summary>
        /// The text of every ident is joined, so a literal split over several code blocks is parsed
        /// as one string. Any failure, including the EvalException from ParseNumber, is rethrown as
        /// an EvalException located at the first ident.
        /// </summary>
        private Expression CreateNumberConstant()
        {
            String number = String.Empty;

            // create number from block codes in idents
            Idents.ForEach(value => number += value.Text);

            try
            {
                return Expression.Constant(ParseNumber(number));
            }
            catch (Exception ex)
            {
                throw new EvalException(
                                String.Format("Unable to parse number '{0}'.", number),
                                Idents[0], ex
                );
            }
        }

        /// <summary>
        /// The suffix chooses the CLR type after the text is lowered, so "5L" and "5l" both give
        /// long. Text with a dot gives double when it ends in a digit, float for an "f" suffix and
        /// double for a "d" suffix.
        /// </summary>
        private static object ParseNumber(string text)
        {
            text = text.ToLowerInvariant();

            if (text.Contains('.'))
            {
                if (Char.IsDigit(text[text.Length - 1]))
                    return double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
                else if (text.EndsWith("f"))
                    return float.Parse(text.Substring(0, text.Length - 1), System.Globalization.CultureInfo.InvariantCulture);
                else if (text.EndsWith("d"))
                    return double.Parse(text.Substring(0, text.Length - 1), System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                // The order of the suffix checks matters. "us" is tested before "s", so "10us"
                // gives ushort 10 rather than failing as short. "ul" is tested before "l", so
                // "7ul" gives ulong 7; "u" cannot catch "7ul" because that text ends in l.
                if (Char.IsDigit(text[text.Length - 1]))
                    return int.Parse(
                                    text,
                                    System.Globalization.CultureInfo.InvariantCulture
                    );
                else if (text.EndsWith("b"))
                    return byte.Parse(
                                    text.Substring(0, text.Length - 1),
                                    System.Globalization.CultureInfo.InvariantCulture
                    );
                else if (text.EndsWith("us"))
                    return ushort.Parse(
                                    text.Substring(0, text.Length - 2),
                                    System.Globalization.CultureInfo.InvariantCulture
                    );
                else if (text.EndsWith("s"))
                    return short.Parse(
                                    text.Substring(0, text.Length - 1),
                                    System.Globalization.CultureInfo.InvariantCulture
                    );
                else if (text.EndsWith("u"))
                    return uint.Parse(
                                    text.Substring(0, text.Length - 1),
                                    System.Globalization.CultureInfo.InvariantCulture
                    );
                else if (text.EndsWith("ul"))
                    return ulong.Parse(
                                    text.Substring(0, text.Length - 2),
                                    System.Globalization.CultureInfo.InvariantCulture
                    );
                else if (text.EndsWith("l"))
                    return long.Parse(
                                    text.Substring(0, text.Length - 1),
                                    System.Globalization.CultureInfo.InvariantCulture
                    );
            }

            // Reached for a suffix not listed, such as "1.5m" or "5x". No code block is known
            // here, so the position is supplied by the catch in CreateNumberConstant.
            throw new EvalException(
                                    String.Format("No converter found for '{0}'.", text)
                                    , null
                    );
        }

        /// <summary>
        /// Debug text: the idents joined, then for an operator node "(", the first child, the
        /// operator text, the remaining children and ")", for example "(1+2)". Without an operator,
        /// the children are appended as they are, and "ERROR" marks an operator block with no
        /// children.
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();

            // add code text to string builder from operator
            Idents.ForEach(code => result.Append( code.Text ));

            if (Nodes.Count > 0)
            {
                if (Operator != null)
                {
                    result.Append( "(" );

                    if (Nodes.Count > 0)
                        result.Append( Nodes[0].ToString() );

                    if (this.OperatorCodeBlock != null)
                        result.Append(this.OperatorCodeBlock.Text);

                    if ( Nodes.Count > 1)
                        for (int x = 1; x < Nodes.Count; x++)
                            result.Append( Nodes[x].ToString() );

                    result.Append( ")" );
                }
                else Nodes.ForEach(node => result.Append( node.ToString() ));
            }
            else
                if (OperatorCodeBlock != null)
                    result.Append("ERROR");

            return result.ToString();
        }
    }
}
