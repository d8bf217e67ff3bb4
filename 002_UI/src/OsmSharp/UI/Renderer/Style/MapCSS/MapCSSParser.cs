/*
 * Parses parts of a MapCSS selector condition into abstract syntax trees, using the ANTLR
 * runtime's parser base class, tree adaptor and rewrite streams. Each rule method records its
 * start token and picks an alternative by looking one or two tokens ahead. It then matches tokens
 * or calls sub-rules and builds a tree through the adaptor, often rewriting the matched input into
 * imaginary nodes such as VALUE_KEYWORD, OP_EXIST, OP_NOT_EXIST, OP_TRUTHY or PREDICATE. lhs and
 * predicate_ident turn bare identifiers and tags into value keywords, while predicate sorts a
 * whole condition into one of nine shapes and hands the pieces to predicate_ident, quoted,
 * predicate_primitive, binary_operator and rhs_match. All rules share the parser's input stream,
 * adaptor and state: while state.backtracking is above zero, no trees are built and failures are
 * signalled through state.failed instead of exceptions.
 */
using System.Collections.Generic;
namespace  OsmSharp.UI.Renderer.Style.MapCSS 
{
using Antlr.Runtime;
using Antlr.Runtime.Tree;

using IList 		= System.Collections.IList;
using ArrayList 	= System.Collections.ArrayList;

using IDictionary	= System.Collections.IDictionary;
using Hashtable 	= System.Collections.Hashtable;

using RewriteRuleITokenStream = Antlr.Runtime.Tree.RewriteRuleTokenStream;

public partial class MapCSSParser : Parser
{
	/// <summary>
	/// Parses a left-hand side in one of three forms. A quoted string keeps the tree returned by
	/// quoted(). A CSS_IDENT or OSM_TAG token is replaced by a single VALUE_KEYWORD node built from
	/// that token. For example, a CSS_IDENT token with text highway becomes a VALUE_KEYWORD node
	/// that still carries the text highway. The returned scope carries Start, Stop and Tree.
	/// </summary>
	[GrammarRule("lhs")]
    private AstParserRuleReturnScope<object, IToken> lhs()
    {
    	AstParserRuleReturnScope<object, IToken> retval = new AstParserRuleReturnScope<object, IToken>();
    	// The start token is captured before anything is consumed, so the token boundaries and any
    	// error node cover the whole rule.
    	retval.Start = input.LT(1);

    	// Stays null in the CSS_IDENT and OSM_TAG alternatives until their rewrite gives it a
    	// fresh nil root.
    	object root_0 = default(object);

    	IToken CSS_IDENT3 = default(IToken);
    	IToken OSM_TAG4 = default(IToken);
    	AstParserRuleReturnScope<object, IToken> quoted2 = default(AstParserRuleReturnScope<object, IToken>);

    	RewriteRuleITokenStream stream_CSS_IDENT = new RewriteRuleITokenStream(adaptor, "token CSS_IDENT");
    	RewriteRuleITokenStream stream_OSM_TAG = new RewriteRuleITokenStream(adaptor, "token OSM_TAG");
    	try 
    	{
    	    // ( quoted | CSS_IDENT -> VALUE_KEYWORD[$CSS_IDENT] | OSM_TAG -> VALUE_KEYWORD[$OSM_TAG] )
    	    int alt1 = 3;
    	    // A single token of lookahead decides the alternative; any token type other than the
    	    // four listed here is a syntax error.
    	    switch (input.LA(1)) 
    	    {
    	    case DQUOTED_STRING:
    	    case SQUOTED_STRING:
    	    	{
    	        alt1 = 1;
    	        }
    	        break;
    	    case CSS_IDENT:
    	    	{
    	        alt1 = 2;
    	        }
    	        break;
    	    case OSM_TAG:
    	    	{
    	        alt1 = 3;
    	        }
    	        break;
    		default:
    		    // While backtracking, failure is reported through state.failed and an early
    		    // return, so a caller trying alternatives speculatively can move on without an
    		    // exception being thrown.
    		    if ( state.backtracking > 0 ) {state.failed = true; return retval;}
    		    // The arguments identify this decision and its state, and the exception carries
    		    // the input so error reporting can point at the offending token.
    		    NoViableAltException nvae_d1s0 =
    		        new NoViableAltException("", 14, 0, input, 1);

    		    throw nvae_d1s0;
    	    }

    	    switch (alt1) 
    	    {
    	        case 1 :
    	            // quoted
    	            {
    	            	// The nil root collects the child tree. RulePostProcessing later collapses
    	            	// a nil root that has exactly one child into that child, so lhs returns
    	            	// the quoted tree itself.
    	            	root_0 = (object)adaptor.Nil();

    	            	// PushFollow records which tokens may follow this call, so recovery inside
    	            	// quoted() knows where to resynchronise; PopFollow removes the entry
    	            	// again.
    	            	PushFollow(Follow._quoted_in_lhs3182);
    	            	quoted2 = quoted();
    	            	PopFollow();
    	            	if (state.failed) return retval;
    	            	// Trees are attached only outside backtracking, because speculative parses
    	            	// must not build anything.
    	            	if (state.backtracking == 0) adaptor.AddChild(root_0, quoted2.Tree);

    	            }

    	            break;
    	        case 2 :
    	            // CSS_IDENT
    	            {
    	            	// Match consumes the token when it has the expected type. On a mismatch it
    	            	// sets state.failed while backtracking and otherwise throws a
    	            	// RecognitionException, which the catch below handles.
    	            	CSS_IDENT3=(IToken)Match(input,CSS_IDENT,Follow._CSS_IDENT_in_lhs3190); if (state.failed) return retval; 
    	            	if ( (state.backtracking==0) ) stream_CSS_IDENT.Add(CSS_IDENT3);



    	            	// AST REWRITE
    	            	if ( state.backtracking == 0 ) {
    	            	// The rewrite section starts from the tree built so far and then replaces
    	            	// it with the rewritten result.
    	            	retval.Tree = root_0;
    	            	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

    	            	// A fresh nil root holds the rewritten output.
    	            	root_0 = (object)adaptor.Nil();
    	            	// -> VALUE_KEYWORD[$CSS_IDENT]
    	            	{
    	            	    // The node takes the type VALUE_KEYWORD but is built from the matched
    	            	    // CSS_IDENT token, so it keeps that token's text and position.
    	            	    adaptor.AddChild(root_0, (object)adaptor.Create(VALUE_KEYWORD, CSS_IDENT3));

    	            	}

    	            	retval.Tree = root_0;
    	            }

    	            }

    	            break;
    	        case 3 :
    	            // OSM_TAG
    	            {
    	            	// This follows the same path as the CSS_IDENT branch, but for an OSM tag
    	            	// token.
    	            	OSM_TAG4=(IToken)Match(input,OSM_TAG,Follow._OSM_TAG_in_lhs3206); if (state.failed) return retval; 
    	            	if ( (state.backtracking==0) ) stream_OSM_TAG.Add(OSM_TAG4);



    	            	// AST REWRITE
    	            	if ( state.backtracking == 0 ) {
    	            	retval.Tree = root_0;
    	            	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

    	            	root_0 = (object)adaptor.Nil();
    	            	// -> VALUE_KEYWORD[$OSM_TAG]
    	            	{
    	            	    // This builds the VALUE_KEYWORD node from the tag token, so the tag's
    	            	    // text is kept under the keyword type.
    	            	    adaptor.AddChild(root_0, (object)adaptor.Create(VALUE_KEYWORD, OSM_TAG4));

    	            	}

    	            	retval.Tree = root_0;
    	            }

    	            }

    	            break;

    	    }
    	    // LT(-1) is the last consumed token, so Stop marks where this rule ended.
    	    retval.Stop = input.LT(-1);

    	    	if ( state.backtracking == 0 )
    		{	retval.Tree = (object)adaptor.RulePostProcessing(root_0);
    			adaptor.SetTokenBoundaries(retval.Tree, (IToken) retval.Start, (IToken) retval.Stop);}
    	}

    	catch (RecognitionException e) 
    	{
    	    // Errors are reported and not rethrown, so parsing can continue after a bad condition.
    	    ReportError(e);
    	    // Recover skips tokens until one in the current follow set, so the caller resumes at a
    	    // sensible point.
    	    Recover(input,e);
    	    // An error node spanning from the rule's start to the last consumed token takes the
    	    // place of the tree, so callers always receive a non-null Tree outside backtracking.
    	    retval.Tree = (object)adaptor.ErrorNode(input, (IToken) retval.Start, input.LT(-1), e);
    	}
    	return retval;

    }

    /// <summary>
    /// Parses one condition into one of nine tree shapes: existence of an identifier or string
    /// (OP_EXIST), comparison of two primitives (operator followed by both operands), regex-style
    /// match (OP_MATCH, identifier, right side), negated existence after T__114 (OP_NOT_EXIST),
    /// truthiness before T__124 (OP_TRUTHY), or CSS_IDENT T__117 quoted T__118 (PREDICATE named by
    /// the identifier, then the quoted tree). Rewrites without a tree root yield a flat nil-rooted
    /// list, so the caller receives sibling nodes, for example OP_EXIST followed by the identifier.
    /// </summary>
    [GrammarRule("predicate")]
    private AstParserRuleReturnScope<object, IToken> predicate()
    {
    	AstParserRuleReturnScope<object, IToken> retval = new AstParserRuleReturnScope<object, IToken>();
    	retval.Start = input.LT(1);

    	object root_0 = default(object);

    	IToken i = default(IToken);
    	IToken OP_MATCH15 = default(IToken);
    	IToken char_literal17 = default(IToken);
    	IToken char_literal21 = default(IToken);
    	IToken char_literal22 = default(IToken);
    	IToken char_literal24 = default(IToken);
    	IToken char_literal26 = default(IToken);
    	IToken char_literal28 = default(IToken);
    	AstParserRuleReturnScope<object, IToken> predicate_ident5 = default(AstParserRuleReturnScope<object, IToken>);
    	AstParserRuleReturnScope<object, IToken> quoted7 = default(AstParserRuleReturnScope<object, IToken>);
    	AstParserRuleReturnScope<object, IToken> predicate_primitive8 = default(AstParserRuleReturnScope<object, IToken>);
    	AstParserRuleReturnScope<object, IToken> binary_operator10 = default(AstParserRuleReturnScope<object, IToken>);
    	AstParserRuleReturnScope<object, IToken> predicate_primitive12 = default(AstParserRuleReturnScope<object, IToken>);
    	AstParserRuleReturnScope<object, IToken> predicate_ident14 = default(AstParserRuleReturnScope<object, IToken>);
    	AstParserRuleReturnScope<object, IToken> rhs_match16 = default(AstParserRuleReturnScope<object, IToken>);
    	AstParserRuleReturnScope<object, IToken> predicate_ident18 = default(AstParserRuleReturnScope<object, IToken>);
    	AstParserRuleReturnScope<object, IToken> predicate_ident20 = default(AstParserRuleReturnScope<object, IToken>);
    	AstParserRuleReturnScope<object, IToken> quoted23 = default(AstParserRuleReturnScope<object, IToken>);
    	AstParserRuleReturnScope<object, IToken> quoted25 = default(AstParserRuleReturnScope<object, IToken>);
    	AstParserRuleReturnScope<object, IToken> quoted27 = default(AstParserRuleReturnScope<object, IToken>);

    	// The rewrite streams buffer matched tokens and subtrees while parsing, so the rewrite
    	// section can emit them in a different order or wrap them in new nodes.
    	RewriteRuleITokenStream stream_OP_MATCH = new RewriteRuleITokenStream(adaptor, "token OP_MATCH");
    	RewriteRuleITokenStream stream_114 = new RewriteRuleITokenStream(adaptor, "token 114");
    	RewriteRuleITokenStream stream_124 = new RewriteRuleITokenStream(adaptor, "token 124");
    	RewriteRuleITokenStream stream_CSS_IDENT = new RewriteRuleITokenStream(adaptor, "token CSS_IDENT");
    	RewriteRuleITokenStream stream_117 = new RewriteRuleITokenStream(adaptor, "token 117");
    	RewriteRuleITokenStream stream_118 = new RewriteRuleITokenStream(adaptor, "token 118");
    	RewriteRuleSubtreeStream stream_predicate_ident = new RewriteRuleSubtreeStream(adaptor, "rule predicate_ident");
    	RewriteRuleSubtreeStream stream_quoted = new RewriteRuleSubtreeStream(adaptor, "rule quoted");
    	RewriteRuleSubtreeStream stream_predicate_primitive = new RewriteRuleSubtreeStream(adaptor, "rule predicate_primitive");
    	RewriteRuleSubtreeStream stream_binary_operator = new RewriteRuleSubtreeStream(adaptor, "rule binary_operator");
    	RewriteRuleSubtreeStream stream_rhs_match = new RewriteRuleSubtreeStream(adaptor, "rule rhs_match");
    	try 
    	{
    	    // ( predicate_ident -> OP_EXIST predicate_ident | quoted -> OP_EXIST quoted | predicate_primitive binary_operator predicate_primitive -> binary_operator ( predicate_primitive )+ | predicate_ident OP_MATCH rhs_match -> OP_MATCH predicate_ident rhs_match | T__114 predicate_ident -> OP_NOT_EXIST predicate_ident | predicate_ident T__124 -> OP_TRUTHY predicate_ident | T__114 quoted -> OP_NOT_EXIST quoted | quoted T__124 -> OP_TRUTHY quoted |i= CSS_IDENT T__117 quoted T__118 -> PREDICATE[$i] quoted )
    	    int alt7 = 9;
    	    // Several first tokens start more than one alternative, so most branches look at the
    	    // second token as well.
    	    switch (input.LA(1)) 
    	    {
    	    case CSS_IDENT:
    	    	{
    	        // After a CSS_IDENT, the next token chooses the alternative. Only CSS_IDENT has
    	        // the T__117 branch, so the PREDICATE form cannot start with a tag or a quoted
    	        // string.
    	        switch (input.LA(2)) 
    	        {
    	        case T__117:
    	        	{
    	            alt7 = 9;
    	            }
    	            break;
    	        // Token type 77 after an identifier selects the plain existence test.
    	        case 77:
    	        	{
    	            alt7 = 1;
    	            }
    	            break;
    	        // Any of these ten token types after the identifier selects the comparison
    	        // alternative, which reparses the identifier as a predicate_primitive.
    	        case 43:
    	        case 45:
    	        case 46:
    	        case 48:
    	        case 49:
    	        case 50:
    	        case 51:
    	        case 57:
    	        case 62:
    	        case 63:
    	            {
    	            alt7 = 3;
    	            }
    	            break;
    	        // An OP_MATCH token after the identifier selects the match alternative.
    	        case OP_MATCH:
    	        	{
    	            alt7 = 4;
    	            }
    	            break;
    	        // T__124 after the identifier selects the truthiness test.
    	        case T__124:
    	        	{
    	            alt7 = 6;
    	            }
    	            break;
    	    	default:
    	    	    if ( state.backtracking > 0 ) {state.failed = true; return retval;}
    	    	    NoViableAltException nvae_d7s1 =
    	    	        new NoViableAltException("", 15, 1, input, 2);

    	    	    throw nvae_d7s1;
    	        }

    	        }
    	        break;
    	    case OSM_TAG:
    	    	{
    	        // An OSM tag has the same choices as CSS_IDENT except the T__117 form.
    	        switch (input.LA(2)) 
    	        {
    	        case 77:
    	        	{
    	            alt7 = 1;
    	            }
    	            break;
    	        case 43:
    	        case 45:
    	        case 46:
    	        case 48:
    	        case 49:
    	        case 50:
    	        case 51:
    	        case 57:
    	        case 62:
    	        case 63:
    	            {
    	            alt7 = 3;
    	            }
    	            break;
    	        case OP_MATCH:
    	        	{
    	            alt7 = 4;
    	            }
    	            break;
    	        case T__124:
    	        	{
    	            alt7 = 6;
    	            }
    	            break;
    	    	default:
    	    	    if ( state.backtracking > 0 ) {state.failed = true; return retval;}
    	    	    NoViableAltException nvae_d7s2 =
    	    	        new NoViableAltException("", 15, 2, input, 2);

    	    	    throw nvae_d7s2;
    	        }

    	        }
    	        break;
    	    case DQUOTED_STRING:
    	    	{
    	        // A quoted string cannot be followed by OP_MATCH, so only existence, comparison or
    	        // truthiness apply: token 77 selects alternative 2 and T__124 selects alternative
    	        // 8.
    	        switch (input.LA(2)) 
    	        {
    	        case 77:
    	        	{
    	            alt7 = 2;
    	            }
    	            break;
    	        case 43:
    	        case 45:
    	        case 46:
    	        case 48:
    	        case 49:
    	        case 50:
    	        case 51:
    	        case 57:
    	        case 62:
    	        case 63:
    	            {
    	            alt7 = 3;
    	            }
    	            break;
    	        case T__124:
    	        	{
    	            alt7 = 8;
    	            }
    	            break;
    	    	default:
    	    	    if ( state.backtracking > 0 ) {state.failed = true; return retval;}
    	    	    NoViableAltException nvae_d7s3 =
    	    	        new NoViableAltException("", 15, 3, input, 2);

    	    	    throw nvae_d7s3;
    	        }

    	        }
    	        break;
    	    case SQUOTED_STRING:
    	    	{
    	        // A single-quoted string follows exactly the same choices as a double-quoted one.
    	        switch (input.LA(2)) 
    	        {
    	        case 77:
    	        	{
    	            alt7 = 2;
    	            }
    	            break;
    	        case 43:
    	        case 45:
    	        case 46:
    	        case 48:
    	        case 49:
    	        case 50:
    	        case 51:
    	        case 57:
    	        case 62:
    	        case 63:
    	            {
    	            alt7 = 3;
    	            }
    	            break;
    	        case T__124:
    	        	{
    	            alt7 = 8;
    	            }
    	            break;
    	    	default:
    	    	    if ( state.backtracking > 0 ) {state.failed = true; return retval;}
    	    	    NoViableAltException nvae_d7s4 =
    	    	        new NoViableAltException("", 15, 4, input, 2);

    	    	    throw nvae_d7s4;
    	        }

    	        }
    	        break;
    	    // These four token types can only begin a comparison, so a single token of lookahead
    	    // is enough.
    	    case 36:
    	    case 37:
    	    case 71:
    	    case 72:
    	    	{
    	        alt7 = 3;
    	        }
    	        break;
    	    // After T__114, the second token separates negated identifier or tag (alternative 5)
    	    // from negated quoted string (alternative 7); anything else is an error.
    	    case T__114:
    	    	{
    	        int LA7_6 = input.LA(2);

    	        if ( (LA7_6 == CSS_IDENT || LA7_6 == OSM_TAG) )
    	        {
    	            alt7 = 5;
    	        }
    	        else if ( (LA7_6 == DQUOTED_STRING || LA7_6 == SQUOTED_STRING) )
    	        {
    	            alt7 = 7;
    	        }
    	        else
    	        {
    	            if ( state.backtracking > 0 ) {state.failed = true; return retval;}
    	            NoViableAltException nvae_d7s6 =
    	                new NoViableAltException("", 15, 6, input, 2);

    	            throw nvae_d7s6;
    	        }
    	        }
    	        break;
    		// No alternative starts with any other token type.
    		default:
    		    if ( state.backtracking > 0 ) {state.failed = true; return retval;}
    		    NoViableAltException nvae_d7s0 =
    		        new NoViableAltException("", 15, 0, input, 1);

    		    throw nvae_d7s0;
    	    }

    	    switch (alt7) 
    	    {
    	        case 1 :
    	            // predicate_ident
    	            {
    	            	PushFollow(Follow._predicate_ident_in_predicate3227);
    	            	predicate_ident5 = predicate_ident();
    	            	PopFollow();
    	            	if (state.failed) return retval;
    	            	// The identifier subtree is only buffered here; it is emitted in the
    	            	// rewrite below, after the OP_EXIST node.
    	            	if ( (state.backtracking==0) ) stream_predicate_ident.Add(predicate_ident5.Tree);


    	            	// AST REWRITE
    	            	if ( state.backtracking == 0 ) {
    	            	retval.Tree = root_0;
    	            	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

    	            	root_0 = (object)adaptor.Nil();
    	            	// -> OP_EXIST predicate_ident
    	            	{
    	            	    // OP_EXIST is an imaginary node whose text is its own name. Placed as
    	            	    // a sibling before the identifier, it gives a flat two-node result,
    	            	    // because RulePostProcessing collapses only single-child nil roots.
    	            	    adaptor.AddChild(root_0, (object)adaptor.Create(OP_EXIST, "OP_EXIST"));
    	            	    adaptor.AddChild(root_0, stream_predicate_ident.NextTree());

    	            	}

    	            	retval.Tree = root_0;
    	            }

    	            }

    	            break;
    	        case 2 :
    	            // quoted
    	            {
    	            	PushFollow(Follow._quoted_in_predicate3258);
    	            	quoted7 = quoted();
    	            	PopFollow();
    	            	if (state.failed) return retval;
    	            	if ( (state.backtracking==0) ) stream_quoted.Add(quoted7.Tree);


    	            	// AST REWRITE
    	            	if ( state.backtracking == 0 ) {
    	            	retval.Tree = root_0;
    	            	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

    	            	root_0 = (object)adaptor.Nil();
    	            	// -> OP_EXIST quoted
    	            	{
    	            	    // This is the same shape as alternative 1, with the quoted string's
    	            	    // tree after OP_EXIST.
    	            	    adaptor.AddChild(root_0, (object)adaptor.Create(OP_EXIST, "OP_EXIST"));
    	            	    adaptor.AddChild(root_0, stream_quoted.NextTree());

    	            	}

    	            	retval.Tree = root_0;
    	            }

    	            }

    	            break;
    	        case 3 :
    	            // predicate_primitive binary_operator predicate_primitive
    	            {
    	            	// Left operand, operator and right operand are parsed in that order, and
    	            	// each result is buffered for the rewrite.
    	            	PushFollow(Follow._predicate_primitive_in_predicate3293);
    	            	predicate_primitive8 = predicate_primitive();
    	            	PopFollow();
    	            	if (state.failed) return retval;
    	            	if ( (state.backtracking==0) ) stream_predicate_primitive.Add(predicate_primitive8.Tree);
    	            	PushFollow(Follow._binary_operator_in_predicate3295);
    	            	binary_operator10 = binary_operator();
    	            	PopFollow();
    	            	if (state.failed) return retval;
    	            	if ( (state.backtracking==0) ) stream_binary_operator.Add(binary_operator10.Tree);
    	            	PushFollow(Follow._predicate_primitive_in_predicate3297);
    	            	predicate_primitive12 = predicate_primitive();
    	            	PopFollow();
    	            	if (state.failed) return retval;
    	            	if ( (state.backtracking==0) ) stream_predicate_primitive.Add(predicate_primitive12.Tree);



    	            	// AST REWRITE
    	            	if ( state.backtracking == 0 ) {
    	            	retval.Tree = root_0;
    	            	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

    	            	root_0 = (object)adaptor.Nil();
    	            	// -> binary_operator ( predicate_primitive )+
    	            	{
    	            	    // The operator subtree comes first, followed by every buffered
    	            	    // primitive. For example, an input like a < 3 yields the flat sequence
    	            	    // operator, a, 3.
    	            	    adaptor.AddChild(root_0, stream_binary_operator.NextTree());

    	            	    // This enforces the one-or-more rule of the rewrite. Outside
    	            	    // backtracking, both primitives were buffered above before this point.
    	            	    if ( !(stream_predicate_primitive.HasNext) ) {
    	            	        throw new RewriteEarlyExitException();
    	            	    }
    	            	    while ( stream_predicate_primitive.HasNext )
    	            	    {
    	            	        adaptor.AddChild(root_0, stream_predicate_primitive.NextTree());

    	            	    }
    	            	    // Reset rewinds the stream's cursor so its buffered trees could be
    	            	    // read again.
    	            	    stream_predicate_primitive.Reset();

    	            	}

    	            	retval.Tree = root_0;
    	            }

    	            }

    	            break;
    	        case 4 :
    	            // predicate_ident OP_MATCH rhs_match
    	            {
    	            	PushFollow(Follow._predicate_ident_in_predicate3313);
    	            	predicate_ident14 = predicate_ident();
    	            	PopFollow();
    	            	if (state.failed) return retval;
    	            	if ( (state.backtracking==0) ) stream_predicate_ident.Add(predicate_ident14.Tree);
    	            	// The OP_MATCH token is buffered as a real token, not replaced by an
    	            	// imaginary node.
    	            	OP_MATCH15=(IToken)Match(input,OP_MATCH,Follow._OP_MATCH_in_predicate3315); if (state.failed) return retval; 
    	            	if ( (state.backtracking==0) ) stream_OP_MATCH.Add(OP_MATCH15);

    	            	PushFollow(Follow._rhs_match_in_predicate3317);
    	            	rhs_match16 = rhs_match();
    	            	PopFollow();
    	            	if (state.failed) return retval;
    	            	if ( (state.backtracking==0) ) stream_rhs_match.Add(rhs_match16.Tree);


    	            	// AST REWRITE
    	            	if ( state.backtracking == 0 ) {
    	            	retval.Tree = root_0;
    	            	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

    	            	root_0 = (object)adaptor.Nil();
    	            	// -> OP_MATCH predicate_ident rhs_match
    	            	{
    	            	    // NextNode builds the node from the actual OP_MATCH token, so its text
    	            	    // and position are kept in the tree, followed by the identifier and
    	            	    // the right-hand side.
    	            	    adaptor.AddChild(root_0, stream_OP_MATCH.NextNode());
    	            	    adaptor.AddChild(root_0, stream_predicate_ident.NextTree());
    	            	    adaptor.AddChild(root_0, stream_rhs_match.NextTree());

    	            	}

    	            	retval.Tree = root_0;
    	            }

    	            }

    	            break;
    	        case 5 :
    	            // T__114 predicate_ident
    	            {
    	            	// The T__114 token is consumed but dropped from the output; the
    	            	// OP_NOT_EXIST node stands in for it in the tree.
    	            	char_literal17=(IToken)Match(input,T__114,Follow._114_in_predicate3333); if (state.failed) return retval; 
    	            	if ( (state.backtracking==0) ) stream_114.Add(char_literal17);

    	            	PushFollow(Follow._predicate_ident_in_predicate3335);
    	            	predicate_ident18 = predicate_ident();
    	            	PopFollow();
    	            	if (state.failed) return retval;
    	            	if ( (state.backtracking==0) ) stream_predicate_ident.Add(predicate_ident18.Tree);


    	            	// AST REWRITE
    	            	if ( state.backtracking == 0 ) {
    	            	retval.Tree = root_0;
    	            	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

    	            	root_0 = (object)adaptor.Nil();
    	            	// -> OP_NOT_EXIST predicate_ident
    	            	{
    	            	    adaptor.AddChild(root_0, (object)adaptor.Create(OP_NOT_EXIST, "OP_NOT_EXIST"));
    	            	    adaptor.AddChild(root_0, stream_predicate_ident.NextTree());

    	            	}

    	            	retval.Tree = root_0;
    	            }

    	            }

    	            break;
    	        case 6 :
    	            // predicate_ident T__124
    	            {
    	            	PushFollow(Follow._predicate_ident_in_predicate3362);
    	            	predicate_ident20 = predicate_ident();
    	            	PopFollow();
    	            	if (state.failed) return retval;
    	            	if ( (state.backtracking==0) ) stream_predicate_ident.Add(predicate_ident20.Tree);
    	            	// The trailing T__124 is consumed and then dropped, and OP_TRUTHY marks
    	            	// the test in the tree instead.
    	            	char_literal21=(IToken)Match(input,T__124,Follow._124_in_predicate3364); if (state.failed) return retval; 
    	            	if ( (state.backtracking==0) ) stream_124.Add(char_literal21);



    	            	// AST REWRITE
    	            	if ( state.backtracking == 0 ) {
    	            	retval.Tree = root_0;
    	            	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

    	            	root_0 = (object)adaptor.Nil();
    	            	// -> OP_TRUTHY predicate_ident
    	            	{
    	            	    adaptor.AddChild(root_0, (object)adaptor.Create(OP_TRUTHY, "OP_TRUTHY"));
    	            	    adaptor.AddChild(root_0, stream_predicate_ident.NextTree());

    	            	}

    	            	retval.Tree = root_0;
    	            }

    	            }

    	            break;
    	        case 7 :
    	            // T__114 quoted
    	            {
    	            	// This negates a quoted string, with the same token handling as
    	            	// alternative 5.
    	            	char_literal22=(IToken)Match(input,T__114,Follow._114_in_predicate3391); if (state.failed) return retval; 
    	            	if ( (state.backtracking==0) ) stream_114.Add(char_literal22);

    	            	PushFollow(Follow._quoted_in_predicate3393);
    	            	quoted23 = quoted();
    	            	PopFollow();
    	            	if (state.failed) return retval;
    	            	if ( (state.backtracking==0) ) stream_quoted.Add(quoted23.Tree);


    	            	// AST REWRITE
    	            	if ( state.backtracking == 0 ) {
    	            	retval.Tree = root_0;
    	            	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

    	            	root_0 = (object)adaptor.Nil();
    	            	// -> OP_NOT_EXIST quoted
    	            	{
    	            	    adaptor.AddChild(root_0, (object)adaptor.Create(OP_NOT_EXIST, "OP_NOT_EXIST"));
    	            	    adaptor.AddChild(root_0, stream_quoted.NextTree());

    	            	}

    	            	retval.Tree = root_0;
    	            }

    	            }

    	            break;
    	        case 8 :
    	            // quoted T__124
    	            {
    	            	PushFollow(Follow._quoted_in_predicate3424);
    	            	quoted25 = quoted();
    	            	PopFollow();
    	            	if (state.failed) return retval;
    	            	if ( (state.backtracking==0) ) stream_quoted.Add(quoted25.Tree);
    	            	// The truthiness form applied to a quoted string; the trailing T__124 is
    	            	// dropped here too.
    	            	char_literal24=(IToken)Match(input,T__124,Follow._124_in_predicate3426); if (state.failed) return retval; 
    	            	if ( (state.backtracking==0) ) stream_124.Add(char_literal24);



    	            	// AST REWRITE
    	            	if ( state.backtracking == 0 ) {
    	            	retval.Tree = root_0;
    	            	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

    	            	root_0 = (object)adaptor.Nil();
    	            	// -> OP_TRUTHY quoted
    	            	{
    	            	    adaptor.AddChild(root_0, (object)adaptor.Create(OP_TRUTHY, "OP_TRUTHY"));
    	            	    adaptor.AddChild(root_0, stream_quoted.NextTree());

    	            	}

    	            	retval.Tree = root_0;
    	            }

    	            }

    	            break;
    	        case 9 :
    	            // i= CSS_IDENT T__117 quoted T__118
    	            {
    	            	// The identifier is labelled i so that the rewrite can build the PREDICATE
    	            	// node from it.
    	            	i=(IToken)Match(input,CSS_IDENT,Follow._CSS_IDENT_in_predicate3459); if (state.failed) return retval; 
    	            	if ( (state.backtracking==0) ) stream_CSS_IDENT.Add(i);

    	            	// The T__117 and T__118 tokens around the quoted argument are matched only
    	            	// for syntax; neither appears in the output tree.
    	            	char_literal26=(IToken)Match(input,T__117,Follow._117_in_predicate3461); if (state.failed) return retval; 
    	            	if ( (state.backtracking==0) ) stream_117.Add(char_literal26);

    	            	PushFollow(Follow._quoted_in_predicate3463);
    	            	quoted27 = quoted();
    	            	PopFollow();
    	            	if (state.failed) return retval;
    	            	if ( (state.backtracking==0) ) stream_quoted.Add(quoted27.Tree);
    	            	char_literal28=(IToken)Match(input,T__118,Follow._118_in_predicate3465); if (state.failed) return retval; 
    	            	if ( (state.backtracking==0) ) stream_118.Add(char_literal28);



    	            	// AST REWRITE
    	            	if ( state.backtracking == 0 ) {
    	            	retval.Tree = root_0;
    	            	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

    	            	root_0 = (object)adaptor.Nil();
    	            	// -> PREDICATE[$i] quoted
    	            	{
    	            	    // The PREDICATE node is built from the identifier token, so it carries
    	            	    // the identifier's text. The quoted argument's tree follows it as a
    	            	    // sibling.
    	            	    adaptor.AddChild(root_0, (object)adaptor.Create(PREDICATE, i));
    	            	    adaptor.AddChild(root_0, stream_quoted.NextTree());

    	            	}

    	            	retval.Tree = root_0;
    	            }

    	            }

    	            break;

    	    }
    	    // This is the same closing step as in lhs: record Stop, collapse single-child nil
    	    // roots and set the token range.
    	    retval.Stop = input.LT(-1);

    	    	if ( state.backtracking == 0 )
    		{	retval.Tree = (object)adaptor.RulePostProcessing(root_0);
    			adaptor.SetTokenBoundaries(retval.Tree, (IToken) retval.Start, (IToken) retval.Stop);}
    	}

    	catch (RecognitionException e) 
    	{
    	    // As in lhs, the error is reported and recovered from, and an error node replaces the
    	    // condition's tree.
    	    ReportError(e);
    	    Recover(input,e);
    	    retval.Tree = (object)adaptor.ErrorNode(input, (IToken) retval.Start, input.LT(-1), e);
    	}
    	return retval;

    }

    /// <summary>
    /// Parses the identifier part of a condition. A CSS_IDENT is handed to cssident() and its tree
    /// passes through unchanged. An OSM_TAG becomes a VALUE_KEYWORD node built from the tag token.
    /// Unlike lhs, there is no quoted-string alternative.
    /// </summary>
    [GrammarRule("predicate_ident")]
    private AstParserRuleReturnScope<object, IToken> predicate_ident()
    {
    	AstParserRuleReturnScope<object, IToken> retval = new AstParserRuleReturnScope<object, IToken>();
    	retval.Start = input.LT(1);

    	object root_0 = default(object);

    	IToken OSM_TAG30 = default(IToken);
    	AstParserRuleReturnScope<object, IToken> cssident29 = default(AstParserRuleReturnScope<object, IToken>);

    	RewriteRuleITokenStream stream_OSM_TAG = new RewriteRuleITokenStream(adaptor, "token OSM_TAG");
    	try 
    	{
    	    // ( cssident | OSM_TAG -> VALUE_KEYWORD[$OSM_TAG] )
    	    int alt8 = 2;
    	    // One token of lookahead is read once and compared directly, because there are only
    	    // two alternatives.
    	    int LA8_0 = input.LA(1);

    	    if ( (LA8_0 == CSS_IDENT) )
    	    {
    	        alt8 = 1;
    	    }
    	    else if ( (LA8_0 == OSM_TAG) )
    	    {
    	        alt8 = 2;
    	    }
    	    else
    	    {
    	        // While backtracking, this signals failure without throwing; otherwise the
    	        // NoViableAltException below is caught by this rule's own handler.
    	        if ( state.backtracking > 0 ) {state.failed = true; return retval;}
    	        NoViableAltException nvae_d8s0 =
    	            new NoViableAltException("", 16, 0, input, 1);

    	        throw nvae_d8s0;
    	    }

    	    switch (alt8) 
    	    {
    	        case 1 :
    	            // cssident
    	            {
    	            	// The nil root holds cssident's tree, and post-processing collapses it to
    	            	// that single child.
    	            	root_0 = (object)adaptor.Nil();

    	            	PushFollow(Follow._cssident_in_predicate_ident3494);
    	            	cssident29 = cssident();
    	            	PopFollow();
    	            	if (state.failed) return retval;
    	            	if ( (state.backtracking==0) ) adaptor.AddChild(root_0, cssident29.Tree);

    	            }

    	            break;
    	        case 2 :
    	            // OSM_TAG
    	            {
    	            	// Match consumes the tag. The tag is buffered only outside backtracking,
    	            	// which is also the only time the rewrite runs.
    	            	OSM_TAG30=(IToken)Match(input,OSM_TAG,Follow._OSM_TAG_in_predicate_ident3501); if (state.failed) return retval; 
    	            	if ( (state.backtracking==0) ) stream_OSM_TAG.Add(OSM_TAG30);



    	            	// AST REWRITE
    	            	if ( state.backtracking == 0 ) {
    	            	retval.Tree = root_0;
    	            	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

    	            	root_0 = (object)adaptor.Nil();
    	            	// -> VALUE_KEYWORD[$OSM_TAG]
    	            	{
    	            	    // The VALUE_KEYWORD node keeps the tag token's text and position, the
    	            	    // same result lhs gives for an OSM_TAG.
    	            	    adaptor.AddChild(root_0, (object)adaptor.Create(VALUE_KEYWORD, OSM_TAG30));

    	            	}

    	            	retval.Tree = root_0;
    	            }

    	            }

    	            break;

    	    }
    	    // Stop is the last consumed token, used for the tree's token boundaries.
    	    retval.Stop = input.LT(-1);

    	    	if ( state.backtracking == 0 )
    		{	retval.Tree = (object)adaptor.RulePostProcessing(root_0);
    			adaptor.SetTokenBoundaries(retval.Tree, (IToken) retval.Start, (IToken) retval.Stop);}
    	}

    	catch (RecognitionException e) 
    	{
    	    ReportError(e);
    	    Recover(input,e);
    	    // On failure the caller still gets an error node spanning the tokens this rule
    	    // consumed.
    	    retval.Tree = (object)adaptor.ErrorNode(input, (IToken) retval.Start, input.LT(-1), e);
    	}
    	return retval;

    }
}
}
