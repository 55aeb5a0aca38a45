/*
 * Turns the ordered code blocks of a text into one LINQ expression by running a state machine over
 * a BuilderTree. Each token is routed by its code type, and a delimiter also by its text, to a
 * handler. The handler checks that the previous ParserState may come before this token, reshapes
 * the tree around tree.Current by adding a child, climbing to a parent or wrapping nodes, and
 * returns the state the next token is checked against. Binary operators come from a static table
 * built once, and its priorities decide how nodes are regrouped. After the last token, any pending
 * name is closed and the tree generates the final expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ExpressionEvaluator.BuilderTreeNode;
using ExpressionEvaluator.Expceptions;
using ExpressionEvaluator.Extended;

namespace ExpressionEvaluator
{
    internal class ExpressionTreeBuilder
    {
        #region Constants
        private const string cExecutableOrDecimalDelimiter = ".";
        private const string cFunctionDelimiter = ",";
        private const string cCurlyBracketStart = "{";
        private const string cCurlyBracketEnd = "}";
        private const string cBracketStart = "(";
        private const string cBracketEnd = ")";
        private const string cIndexStart = "[";
        private const string cIndexEnd = "]";
        private const string cNewInstance = "new";
        private const string cNotOperator = "!";
        private const string cLambda = "=>";
        /// <summary>
        /// A '-' with no left operand is kept as a sign on the value that follows rather than used
        /// as subtraction; see ProcessOperator.
        /// </summary>
        public const string cMinusSign = "-";

        #endregion

        #region Static members
        /// <summary>
        /// Shared operator table, searched by exact token text. Lower priority numbers bind more
        /// tightly, so * / % (1) group before + - (2), then comparisons (4), equality (5), and the
        /// bitwise and logical operators up to || (10).
        /// </summary>
        private static List<ExpressionOperator> _OperatorList;

        static ExpressionTreeBuilder()
        {
            _OperatorList = new List<ExpressionOperator>();
            CreateOperators();
        }

        private static void CreateOperators()
        {
            //lambda
            _OperatorList.Add(new ExpressionOperatorLambda());

            //multiply & divide
            _OperatorList.Add(new ExpressionOperator(1, "*", (x, y) => Expression.Multiply(x, y)));
            _OperatorList.Add(new ExpressionOperator(1, "/", (x, y) => Expression.Divide(x, y))); 
            _OperatorList.Add(new ExpressionOperator(1, "%", (x, y) => Expression.Modulo(x, y))); 

            //add & subtract
            _OperatorList.Add(new ExpressionOperator(2, "+", (x, y) =>
            {
                // Expression.Add has no built-in addition for string, so String.Concat(string,
                // string) is passed as the method, letting "a"+"b" build. Only the left operand's
                // type is checked.
                if (x.Type == typeof(string))
                    return Expression.Add(x, y, typeof(string).GetMethod("Concat",
                            new Type[] { typeof(string), typeof(string) }));
                else
                    return Expression.Add(x, y);
            }));
            _OperatorList.Add(new ExpressionOperator(2, "-", (x, y) => Expression.Subtract(x, y)));
            //compare numbers
            _OperatorList.Add(new ExpressionOperator(4, "<", (x, y) => Expression.LessThan(x, y)));
            _OperatorList.Add(new ExpressionOperator(4, ">", (x, y) => Expression.GreaterThan(x, y)));
            _OperatorList.Add(new ExpressionOperator(4, "<=", (x, y) => Expression.LessThanOrEqual(x, y)));
            _OperatorList.Add(new ExpressionOperator(4, ">=", (x, y) => Expression.GreaterThanOrEqual(x, y)));
            //compare equality
            _OperatorList.Add(new ExpressionOperator(5, "==", (x, y) => Expression.Equal(x, y)));
            _OperatorList.Add(new ExpressionOperator(5, "!=", (x, y) => Expression.NotEqual(x, y)));
            // A single '=' builds the same equality test as '=='; it never assigns.
            _OperatorList.Add(new ExpressionOperator(5, "=", (x, y) => Expression.Equal(x, y)));
            //And
            _OperatorList.Add(new ExpressionOperator(6, "&", (x, y) => Expression.And(x, y)));
            //ExclusiveOr
            _OperatorList.Add(new ExpressionOperator(7, "^", (x, y) => Expression.ExclusiveOr(x, y)));
            //Or
            _OperatorList.Add(new ExpressionOperator(8, "|", (x, y) => Expression.Or(x, y)));
            //AndAlso
            _OperatorList.Add(new ExpressionOperator(9, "&&", (x, y) => Expression.AndAlso(x, y)));
            //OrElse
            _OperatorList.Add(new ExpressionOperator(10, "||", (x, y) => Expression.OrElse(x, y)));

        }
        #endregion

        #region Build tree

        /// <summary>
        /// The blocks must arrive in source order. The state starts at None, so the text may only
        /// begin with a literal, a name, '(', '{', '-' or '!'. The same tree object is passed to
        /// every handler.
        /// </summary>
        internal static Expression BuildTree(List<CodeBlock> codeBlocks, List<string> lookupNamespaces, List<string> lookupAssemblies, List<ExtensionInfo> extensions, params ParameterExpression[] parameters)
        {
            BuilderTree tree = new BuilderTree(lookupNamespaces, lookupAssemblies, extensions, parameters);

            ParserState ps = ParserState.None;

            for (int i = 0; i < codeBlocks.Count; i++)
            {
                 var currentCodeBlock = codeBlocks[i];
                switch (currentCodeBlock.CodeType)
                {
                    case CodeTypeEnum.Text:
                        {
                            ps = ProcessText(tree, ps, currentCodeBlock);
                            break;
                        }
                    case CodeTypeEnum.Executable:
                        {
                            ps = ParseExecutable(tree, ps, currentCodeBlock);
                            break;
                        }
                    case CodeTypeEnum.Operation:
                        {
                            ps = ProcessOperator(tree, ps, currentCodeBlock);
                            break;
                        }
                    case CodeTypeEnum.Delimiter:
                        {
					        switch (currentCodeBlock.Text)
					        {
						        case cCurlyBracketStart:
							        // A '{' first records an empty executable ident on the current
							        // node. It is then parsed exactly like '(', so its contents
							        // form a bracket group, and '}' closes it like ')'.
							        tree.Current.Idents.Add(new CodeBlock(string.Empty, CodeTypeEnum.Executable, currentCodeBlock.StartIndex, currentCodeBlock.Lenght));
							        ps = ProcessBracketStart(tree, ps, currentCodeBlock);
							        break;
						        case cBracketStart:
							        ps = ProcessBracketStart(tree, ps, currentCodeBlock);
							        break;
						        case cCurlyBracketEnd:
						        case cBracketEnd:
							        ps = ProcessEndBracket(tree, ps, currentCodeBlock);
							        break;
						        case cExecutableOrDecimalDelimiter:
							        ps = ProcessExecutableOrDecimalDelimiter(tree, ps, currentCodeBlock);
							        break;
						        case cFunctionDelimiter:
							        ps = ProcessFunctionDelimiter(tree, ps, currentCodeBlock);
							        break;
						        case cIndexStart:
							        ps = ProcessIndexStart(tree, ps, currentCodeBlock);
							        break;
						        case cIndexEnd:
							        ps = ProcessIndexEnd(tree, ps, currentCodeBlock);
							        break;
						        default:
							        throw new SyntaxException("Syntax error!", ps, currentCodeBlock);
					        }
					        break;
			        }
                }
            }
            // A name still open at the end of the text, such as the trailing Length in
            // f(x).Length, is turned into a property node only here.
            EndNameAsProperty(tree, ps);
            return tree.GenerateExpression();

        }

        /// <summary>
        /// A value or a closed group must come right before ']', so an empty [] throws. The pending
        /// name is settled first. Then the tree climbs to the nearest open IndexerNode and records
        /// its end bracket; if none is open, the ']' is unmatched and a SyntaxException is raised.
        /// </summary>
        private static ParserState ProcessIndexEnd(BuilderTree tree, ParserState parserState, CodeBlock currentCodeBlock)
        {
            switch (parserState)
            {
                case ParserState.Text:
                case ParserState.Executable:
                case ParserState.BracketEnd:
                case ParserState.IndexerEnd:
                    EndNameAsProperty(tree, parserState);
                    if (tree.FindNearestClosingIndexBracketAndSetCurrent())
                        ((IndexerNode)tree.Current).EndBracket = currentCodeBlock;
                    else throw new SyntaxException("Syntax error!", parserState, currentCodeBlock);
                    break;
                case ParserState.BracketStart:
                default:
                    throw new SyntaxException("Syntax error!", parserState, currentCodeBlock);
            }
            return ParserState.IndexerEnd;
        }

        /// <summary>
        /// Only a name, ')' or ']' may come before '[', so a[0], f(x)[0] and a[0][1] are accepted.
        /// The new IndexerNode becomes current, so the index values are parsed as its children.
        /// </summary>
        private static ParserState ProcessIndexStart(BuilderTree tree, ParserState parserState, CodeBlock currentCodeBlock)
        {
            switch (parserState)
            {
                case ParserState.Executable:
                case ParserState.BracketEnd:
                case ParserState.IndexerEnd:
                    // After "]" or ")" the new index goes beside the node just closed, on the
                    // expression that it indexes; a NewInstanceNode keeps its own indexes.
                    if (parserState != ParserState.Executable && !(tree.Current is NewInstanceNode))
                        tree.GoToParent();
                    var inode = new IndexerNode();
                    inode.StartBracket = currentCodeBlock;
                    tree.AddNewAndSetToCurrent(inode);
                    break;
                case ParserState.IndexerStart:
                default:
                    throw new SyntaxException("Syntax error!", parserState, currentCodeBlock);
            }
            return ParserState.IndexerStart;
        }

        /// <summary>
        /// A ',' separates arguments. After the pending name is settled, the tree climbs back to
        /// the nearest bracket owner, so the next argument is added beside the previous one rather
        /// than inside it.
        /// </summary>
        private static ParserState ProcessFunctionDelimiter(BuilderTree tree, ParserState parserState, CodeBlock currentCodeBlock)
        {
            switch (parserState)
            {
                case ParserState.Text:
                case ParserState.Executable:
                case ParserState.BracketEnd:
                case ParserState.IndexerEnd:
                    EndNameAsProperty(tree, parserState);
                    tree.FindNearestClosingBracketAndSetCurrent();
                    break;
                default:
                    throw new SyntaxException("Syntax error!", parserState, currentCodeBlock);
            }
            return ParserState.FunctionDelimiter;
        }

        private static ParserState ProcessExecutableOrDecimalDelimiter(BuilderTree tree, ParserState parserState, CodeBlock currentCodeBlock)
        {
            switch (parserState)
            {
                // After a closed call or index, the tree climbs out of it so the '.' joins the
                // idents of the expression that owns that child, as in f(x).y. A NewInstanceNode
                // stays current instead.
                case ParserState.BracketEnd:
                case ParserState.IndexerEnd:
                    if (!(tree.Current is NewInstanceNode))
                        tree.GoToParent();

                    ((ExpressionNode)tree.Current).Idents.Add(currentCodeBlock);
                    break;
                // After a plain name, the '.' goes into the same ident chain, so a.b.c is stored
                // as the idents a . b . c on one ExpressionNode.
                case ParserState.Executable:
                    EndNameAsProperty(tree, parserState);
                    ((ExpressionNode)tree.Current).Idents.Add(currentCodeBlock);
                    break;
                case ParserState.IndexerStart:
                default:
                    throw new SyntaxException("Syntax error!", parserState, currentCodeBlock);
            }
            return ParserState.Delimiter;
        }

        /// <summary>
        /// Called where a name ends, at ".", an operator, ")", ",", "]" or the end of the text.
        /// </summary>
        private static void EndNameAsProperty(BuilderTree tree, ParserState parserState)
        {
            // A name just read becomes a separate property node only when the current expression
            // already holds child nodes, e.g. the Length in f(x).Length; otherwise it stays an
            // ident. The new node is appended as a child and the tree returns to the parent, so
            // later tokens keep building the same expression.
            if (parserState == ParserState.Executable && tree.Current.Nodes.Count > 0)
            {
                //move executable characer to function node and add it to tree
                var fn = new FunctionOrPropertyNode();
                ((ExpressionNode) tree.Current).MoveLastIdentToFunction(fn);
                fn.IsProperty = true;
                tree.AddNewAndSetToCurrent(fn);

                tree.GoToParent();
            }
        }

        /// <summary>
        /// The pending name is settled, and the tree climbs to the nearest open bracket owner. The
        /// end bracket is recorded when that owner is a BracketNode or a NewInstanceNode. If no
        /// bracket is open, the ')' is unmatched and a SyntaxException is raised.
        /// </summary>
        private static ParserState ProcessEndBracket(BuilderTree tree, ParserState parserState, CodeBlock currentCodeBlock)
        {
            switch (parserState)
            {
                case ParserState.Text:
                case ParserState.Executable:
                case ParserState.BracketEnd:
                case ParserState.IndexerEnd:
                    EndNameAsProperty(tree, parserState);
                    if (tree.FindNearestClosingBracketAndSetCurrent())
                    {
                        if (tree.Current is BracketNode)
                        {
                            ((BracketNode)tree.Current).EndBracket = currentCodeBlock;
                        }
                        else if (tree.Current is NewInstanceNode)
                        {
                            ((NewInstanceNode)tree.Current).EndBracket = currentCodeBlock;
                        }
                    }
                    else throw new SyntaxException("Closing tag not found!", parserState, currentCodeBlock);
                    break;
                // Directly after '(', only a parameterless call such as f() or a constructor with
                // no arguments may close. An empty group () inside an expression is rejected.
                case ParserState.BracketStart:
                    if (tree.Current is FunctionOrPropertyNode)
                    {
                        //do nothing
                    }
                    else if (tree.Current is NewInstanceNode)
                    {
                        ((NewInstanceNode)tree.Current).EndBracket = currentCodeBlock;
                    }
                    else throw new SyntaxException("Empty brackets!", parserState, currentCodeBlock);
                    break;
                default:
                    throw new SyntaxException("Syntax error!", parserState, currentCodeBlock);
            }
            return ParserState.BracketEnd;
        }

        private static ParserState ProcessBracketStart(BuilderTree tree, ParserState parserState, CodeBlock currentCodeBlock)
        {
            switch (parserState)
            {
                // A NotNode is added with a fresh ExpressionNode under it, and that ExpressionNode
                // becomes current. The contents of the bracket are therefore parsed as the operand
                // of the negation.
                case ParserState.Negator:
                    var not = new NotNode();
                    
                    tree.AddNewAndSetToCurrent(not);
                    
                    var expNode = new ExpressionNode();
                    tree.AddNewAndSetToCurrent(expNode);

                    break;
                case ParserState.BracketStart:
                case ParserState.None:
                case ParserState.Operator:
                case ParserState.FunctionDelimiter:
                case ParserState.IndexerStart:
                    // In '((' the outer BracketNode is current, so an ExpressionNode is put
                    // between it and the inner group. The inner group then becomes an operand of
                    // an expression inside the outer one.
                    if (parserState == ParserState.BracketStart && tree.Current is BracketNode)
                    {
                        //create new expression inside brackets
                        var en = new ExpressionNode();
                        tree.AddNewAndSetToCurrent(en);
                    }
                    var bn = new BracketNode();
                    bn.StartBracket = currentCodeBlock;
                    tree.AddNewAndSetToCurrent(bn);
 
                    break;
                // A name followed by '(' is a call: the name is moved off the current expression's
                // idents into a FunctionOrPropertyNode, which becomes current for the arguments.
                // The exception is 'new T(', where the '(' only marks the start of the argument
                // list on a NewInstanceNode that is not yet closed.
                case ParserState.Executable:
                    //move executable text to function node
                    if (tree.Current is NewInstanceNode && ((NewInstanceNode)tree.Current).EndBracket == null)
                    {
                        ((NewInstanceNode)tree.Current).StartBracket = currentCodeBlock;
                    }
                    else
                    {
                        var func = new FunctionOrPropertyNode();
                        // When MoveLastIdentToFunction reports false, no call can be formed from
                        // the current idents, and parsing stops with a SyntaxException.
                        if (!((ExpressionNode)tree.Current).MoveLastIdentToFunction(func))
                            throw new SyntaxException("Function cannot be used without type or parameter!", parserState, currentCodeBlock);
                        tree.AddNewAndSetToCurrent(func);
                    }
                    break;
                default:
                    throw new SyntaxException("Syntax error!", parserState, currentCodeBlock);
            }
            return ParserState.BracketStart;
        }


        private static ParserState ProcessOperator(BuilderTree tree, ParserState parserState, CodeBlock currentCodeBlock)
        {
            //special case for combining '-' sing
  	        if (currentCodeBlock.Text == cMinusSign)
		    {
			    // A '-' where no left operand exists (at the start, after an operator, ',' or '(')
			    // is a sign. A new ExpressionNode holds '-' as its first ident, and the following
			    // name is appended to it, so -5 stays one value. In any other state, '-' falls
			    // through to normal subtraction.
			    switch (parserState)
			    {
				    case ParserState.None:
				    case ParserState.Operator:
				    case ParserState.FunctionDelimiter:
				    case ParserState.BracketStart:
					    var expNode = new ExpressionNode();
					    tree.AddNewAndSetToCurrent(expNode);
					    tree.Current.Idents.Add(currentCodeBlock);
					    return ParserState.MinusSign;
			    }
		    }
	
		    if (currentCodeBlock.Text == cNotOperator)
		    {
			    // '!' is only recorded as the Negator state. ProcessBracketStart is the only
			    // handler that accepts that state, so '!' must be followed by '(' or '{'.
			    switch (parserState)
			    {
				    case ParserState.None:
				    case ParserState.Operator:
				    case ParserState.FunctionDelimiter:
				    case ParserState.BracketStart:
					 return ParserState.Negator;
				    default:
					    throw new SyntaxException("Syntax error!", parserState, currentCodeBlock);
				}
		    }
		
            //find modeled operator
            ExpressionOperator _operator = _OperatorList.Find(item => item.OperatorName == currentCodeBlock.Text);

            // A binary operator needs a left operand that has just ended: text, a name, ')' or
            // ']'. The pending name is settled, and the tree climbs to the enclosing expression.
            switch (parserState)
            {
                case ParserState.Text:
                case ParserState.Executable:
                case ParserState.BracketEnd:
		        case ParserState.IndexerEnd:
                    EndNameAsProperty(tree, parserState);
                    tree.GoToParentExpression();

                    //if current updated parent expression is not ExpressionNode (such as a bracket, function or negation)
                    //or is ExpressionNode and it is new instance type, then create new expression node
                    if (tree.Current as ExpressionNode == null || tree.Current as NewInstanceNode != null)
                    {
                        //move last object from parent to new
                        var newParent = new ExpressionNode();
                        // When the climb lands on a node that is not an expression, or on a
                        // NewInstanceNode, its last child is moved into a new ExpressionNode that
                        // will carry this operator. That child is the left operand just parsed.
                        tree.Current.MoveLastToNewNode(newParent);
                        tree.AddNewAndSetToCurrent(newParent);
                    }

                    //expression was being assigned when last operator was processed, now move past already assigned expressions to new parent
                    if (((ExpressionNode) tree.Current).Operator != null)
                    {
                        // When the new operator binds no tighter than the existing one, the whole
                        // current expression becomes its left operand. For a*b+c, '+' (2) >= '*'
                        // (1), so a*b is wrapped in a new parent that takes '+'. Equal priorities,
                        // as in a-b-c, also wrap, which groups left to right. For a+b*c, '*' (1) <
                        // '+' (2), so b is moved into a new child that takes '*', giving a+(b*c).
                        if (_operator.Priority >= ((ExpressionNode) tree.Current).Operator.Priority)
                        {
                            //move exp up in hierarchy node
                            var newExp = new ExpressionNode();
                            tree.SetAsParentToCurrent(newExp);
                        }
                        else
                        {
                            //move items from parent to new child
                            var newChild = new ExpressionNode();
                            ((ExpressionNode) tree.Current).MoveLastToNewNode(newChild);
                            tree.AddNewAndSetToCurrent(newChild);
                        }
                    }

                    ((ExpressionNode)tree.Current).SetOperator(_operator, currentCodeBlock);

                    break;
                default:
                    throw new SyntaxException("Syntax error!", parserState, currentCodeBlock);
            }
            return ParserState.Operator;

        }

        private static ParserState ParseExecutable(BuilderTree tree, ParserState parserState, CodeBlock currentCodeBlock)
        {
            switch (parserState)
            {
                case ParserState.None:
                case ParserState.Operator:
                case ParserState.FunctionDelimiter:
                case ParserState.BracketStart:
                case ParserState.IndexerStart:
                    if (parserState == ParserState.BracketStart && tree.Current is BracketNode)
                    {
                        //create new expression inside brackets
                        var en = new ExpressionNode();
                        tree.AddNewAndSetToCurrent(en);
                    }
                    // 'new' opens a NewInstanceNode and is not stored as an ident. The type name
                    // that follows arrives in the Executable state and is accepted only because
                    // that node is current.
                    if (currentCodeBlock.Text == cNewInstance)
                    {
                        var newType = new NewInstanceNode();
                        tree.AddNewAndSetToCurrent(newType);
                        return ParserState.Executable;
                    }
                    else
                    {
                        var child = new ExpressionNode();
                        tree.AddNewAndSetToCurrent(child);
                    }
                    break;
                // Two names in a row are allowed only while a NewInstanceNode is current; the
                // second name is added to that node.
                case ParserState.Executable:
                    if (!(tree.Current is NewInstanceNode))
                        throw new SyntaxException("Two not delimited executables side by side!", parserState, currentCodeBlock);
                    break;
                // After '.' or a sign '-', the name extends the current node's idents instead of
                // starting a new node.
                case ParserState.Delimiter:
                case ParserState.NewInstance:
                case ParserState.MinusSign:
                    break;
                
                default:
                    throw new SyntaxException("Syntax error!", parserState, currentCodeBlock);
            }

            tree.Current.Idents.Add(currentCodeBlock);
            return ParserState.Executable;
        }

        /// <summary>
        /// A text literal may only start an operand. Text right after a name, ')', ']', a sign '-'
        /// or '!' is rejected.
        /// </summary>
        private static ParserState ProcessText(BuilderTree tree, ParserState parserState, CodeBlock currentCodeBlock)
        {
            switch (parserState)
            {
                case ParserState.None:
                case ParserState.Operator:
                case ParserState.FunctionDelimiter:
                case ParserState.BracketStart:
                case ParserState.IndexerStart:
                    // Each literal gets its own TextNode, which holds the block as its ident.
                    var _node = new TextNode();
                    tree.AddNewAndSetToCurrent(_node);

                    tree.Current.Idents.Add(currentCodeBlock);
                    break;
                case ParserState.BracketEnd:
                default:
                    throw new SyntaxException("Syntax error!", parserState, currentCodeBlock);
            }
            return ParserState.Text;
        }

        #endregion
    }
}
