/*
 * Parses MapCSS selectors from a token stream into an abstract syntax tree with the ANTLR 3
 * runtime. The selector rule predicts one of four shapes, calls simple_selector and link_selector,
 * and collects their subtrees in rewrite streams. When not backtracking it rebuilds them under an
 * imaginary combinator node. link_selector calls int_operator for index tests, and
 * layer_id_selector turns an identifier into a single node. All rules share the parser's
 * backtracking and failure state, the tree adaptor, and the follow-set stack used in error
 * recovery. On a recognition error each rule reports it, resynchronises the input and returns an
 * error node.
 */
#pragma warning disable 168, 219
#pragma warning disable 162





using Antlr.Runtime;
using IList 		= System.Collections.IList;
using ArrayList 	= System.Collections.ArrayList;

using IDictionary	= System.Collections.IDictionary;
using Hashtable 	= System.Collections.Hashtable;



using System.Collections.Generic;
using Antlr.Runtime.Tree;
public partial class MapCSSParser : Parser
{
    // $ANTLR start "selector"
    // MapCSS.g:86:1: selector : ( simple_selector -> simple_selector | simple_selector simple_selector -> ^( DESCENDANT_COMBINATOR ( simple_selector )+ ) | simple_selector OP_GT ( link_selector )* simple_selector -> ^( CHILD_COMBINATOR ( simple_selector )+ ( link_selector )* ) | simple_selector OP_LT simple_selector -> ^( PARENT_COMBINATOR ( simple_selector )+ ) );
    [GrammarRule("selector")]
    private AstParserRuleReturnScope<object, IToken> selector() {
        // The trace index 1 names this rule in trace output. The matching TraceOut sits in the
        // outer finally, so entry and exit stay paired even when an exception leaves the rule.
        TraceIn("selector", 1);
        AstParserRuleReturnScope<object, IToken> retval = new AstParserRuleReturnScope<object, IToken>();
        // The first lookahead token is taken as the rule's start token. It is later used to set
        // the tree's token boundaries and to build an error node if recognition fails.
        retval.Start = input.LT(1);
        // Stays null while backtracking, because every tree-building step below is guarded by
        // state.backtracking == 0.
        object root_0 = null;

        IToken OP_GT6 = default(IToken);
        IToken OP_LT8 = default(IToken);
        AstParserRuleReturnScope<object, IToken> simple_selector5 = default(AstParserRuleReturnScope<object, IToken>);
        AstParserRuleReturnScope<object, IToken> simple_selector7 = default(AstParserRuleReturnScope<object, IToken>);
        AstParserRuleReturnScope<object, IToken> simple_selector9 = default(AstParserRuleReturnScope<object, IToken>);
        AstParserRuleReturnScope<object, IToken> simple_selector10 = default(AstParserRuleReturnScope<object, IToken>);
        AstParserRuleReturnScope<object, IToken> link_selector14 = default(AstParserRuleReturnScope<object, IToken>);
        AstParserRuleReturnScope<object, IToken> simple_selector15 = default(AstParserRuleReturnScope<object, IToken>);
        AstParserRuleReturnScope<object, IToken> simple_selector16 = default(AstParserRuleReturnScope<object, IToken>);
        AstParserRuleReturnScope<object, IToken> simple_selector17 = default(AstParserRuleReturnScope<object, IToken>);

        // The > and < tokens are recorded in these streams, but no rewrite below reads them. The
        // combinator node type alone carries which comparison was written.
        RewriteRuleTokenStream stream_OP_GT = new RewriteRuleTokenStream(adaptor,"token OP_GT");
        RewriteRuleTokenStream stream_OP_LT = new RewriteRuleTokenStream(adaptor,"token OP_LT");
        // Collects every simple_selector subtree matched by whichever alternative runs, in source
        // order. Each rewrite drains it in that same order, so the first child of a combinator
        // node is the left-hand selector.
        RewriteRuleSubtreeStream stream_simple_selector = new RewriteRuleSubtreeStream(adaptor,"rule simple_selector");
        RewriteRuleSubtreeStream stream_link_selector = new RewriteRuleSubtreeStream(adaptor,"rule link_selector");
        try {
            DebugEnterRule(GrammarFileName, "selector");
            DebugLocation(86, 3);
            try {
            	
            	// All four alternatives begin with simple_selector, so one token of lookahead
            	// cannot choose between them. The DFA scans ahead and returns 1 to 4, which
            	// replaces the default 4. For example, A B gives 2, A > B gives 3 and A < B gives
            	// 4.
            	int alt6 = 4;
            	try { DebugEnterDecision(6, false);
            	try {
            	    alt6 = dfa6.Predict(input);
            	} catch (NoViableAltException nvae) {
            	    DebugRecognitionException(nvae);
            		throw;
            	}
            	} finally { DebugExitDecision(6); }
            switch (alt6) 
            {
                case 1 :
                    DebugEnterAlt(1);
                    // MapCSS.g:86:5: simple_selector
                    {
                    	DebugLocation(86, 5);
                    	// The pushed follow set tells error recovery inside simple_selector which
                    	// tokens may legally come next. PopFollow must run after the call returns,
                    	// or the stack would drift out of step with the rule nesting.
                    	PushFollow(Follow._simple_selector_in_selector2774);
                    	simple_selector5 = simple_selector();
                    	PopFollow();
                    	// A set failure flag means a speculative match did not fit. Returning at
                    	// once, with no tree, lets the backtracking caller try another path.
                    	if (state.failed) return retval;
                    	// Subtrees are collected only on a real parse. During backtracking no
                    	// trees are built, so there is nothing to add.
                    	if ( (state.backtracking == 0) ) stream_simple_selector.Add(simple_selector5.Tree);


                    	// AST REWRITE
                    	// elements:          simple_selector
                    	// token labels:      
                    	// rule labels:       retval
                    	// token list labels: 
                    	// rule list labels:  
                    	// wildcard labels: 
                    	if ( (state.backtracking==0) ) {
                    	retval.Tree = root_0;

                    	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

                    	// A nil root is a flat list. With only the single simple_selector added,
                    	// RulePostProcessing later unwraps it, so alternative 1 returns that
                    	// subtree unchanged rather than a wrapper node.
                    	root_0 = (object)adaptor.Nil();
                    	DebugLocation(86, 21);
                    	adaptor.AddChild(root_0, stream_simple_selector.NextTree());

                    	retval.Tree = root_0;}
                    }
                    DebugLocation(87, 3);
                    break;
                case 2 :
                    DebugEnterAlt(2);
                    // MapCSS.g:87:5: simple_selector simple_selector
                    {
                    	DebugLocation(87, 5);
                    	PushFollow(Follow._simple_selector_in_selector2803);
                    	// Two adjacent simple selectors with no operator form the descendant case.
                    	// Both subtrees go into the same stream, left one first.
                    	simple_selector7 = simple_selector();
                    	PopFollow();
                    	if (state.failed) return retval;
                    	if ( (state.backtracking == 0) ) stream_simple_selector.Add(simple_selector7.Tree);
                    	DebugLocation(87, 20);
                    	PushFollow(Follow._simple_selector_in_selector2805);
                    	simple_selector9 = simple_selector();
                    	PopFollow();
                    	if (state.failed) return retval;
                    	if ( (state.backtracking == 0) ) stream_simple_selector.Add(simple_selector9.Tree);


                    	// AST REWRITE
                    	// elements:          simple_selector
                    	// token labels:      
                    	// rule labels:       retval
                    	// token list labels: 
                    	// rule list labels:  
                    	// wildcard labels: 
                    	if ( (state.backtracking==0) ) {
                    	retval.Tree = root_0;

                    	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

                    	root_0 = (object)adaptor.Nil();
                    	// 88:7: -> ^( DESCENDANT_COMBINATOR ( simple_selector )+ )
                    	{
                    	    DebugLocation(88, 10);
                    	    // MapCSS.g:88:10: ^( DESCENDANT_COMBINATOR ( simple_selector )+ )
                    	    {
                    	    object root_1 = (object)adaptor.Nil();
                    	    DebugLocation(88, 13);
                    	    // BecomeRoot makes the new DESCENDANT_COMBINATOR node the root of
                    	    // root_1, and the children are attached afterwards. For A B the result
                    	    // is ^(DESCENDANT_COMBINATOR A B).
                    	    root_1 = (object)adaptor.BecomeRoot((object)adaptor.Create(DESCENDANT_COMBINATOR, "DESCENDANT_COMBINATOR"), root_1);

                    	    DebugLocation(88, 36);
                    	    // (simple_selector)+ needs at least one element, so an empty stream
                    	    // raises RewriteEarlyExitException. Here two subtrees were just added,
                    	    // so the loop emits both, A then B.
                    	    if ( !(stream_simple_selector.HasNext) ) {
                    	        throw new RewriteEarlyExitException();
                    	    }
                    	    while ( stream_simple_selector.HasNext ) {
                    	        DebugLocation(88, 36);
                    	        adaptor.AddChild(root_1, stream_simple_selector.NextTree());

                    	    }
                    	    // Reset rewinds the stream's cursor. Without it the stream would count
                    	    // as used up if the same element list were read again.
                    	    stream_simple_selector.Reset();

                    	    // The finished combinator subtree is attached to the nil root. The
                    	    // unwrapping in RulePostProcessing then returns the combinator node
                    	    // itself.
                    	    adaptor.AddChild(root_0, root_1);
                    	    }

                    	}

                    	retval.Tree = root_0;}
                    }
                    DebugLocation(89, 3);
                    break;
                case 3 :
                    DebugEnterAlt(3);
                    // MapCSS.g:89:5: simple_selector OP_GT ( link_selector )* simple_selector
                    {
                    	DebugLocation(89, 5);
                    	PushFollow(Follow._simple_selector_in_selector2823);
                    	simple_selector10 = simple_selector();
                    	PopFollow();
                    	if (state.failed) return retval;
                    	if ( (state.backtracking == 0) ) stream_simple_selector.Add(simple_selector10.Tree);
                    	DebugLocation(89, 20);
                    	// Match consumes the > token when it is next. When it is not, a real parse
                    	// throws into the outer handler, while a backtracking parse sets
                    	// state.failed, which the same line then checks.
                    	OP_GT6=(IToken)Match(input,OP_GT,Follow._OP_GT_in_selector2825); if (state.failed) return retval; 
                    	if ( state.backtracking == 0 ) stream_OP_GT.Add(OP_GT6);

                    	DebugLocation(89, 27);
                    	// MapCSS.g:89:27: ( link_selector )*
                    	try { DebugEnterSubRule(3);
                    	while (true) {
                    	    // Decision 3 uses one token of lookahead. Each LBRACKET starts another
                    	    // link_selector, and any other token ends the loop, so zero link
                    	    // selectors are allowed. For A > [..] [..] B the loop runs twice and
                    	    // then exits at B.
                    	    int alt3 = 2;
                    	    try { DebugEnterDecision(3, false);
                    	    int LA3_1 = input.LA(1);

                    	    if ((LA3_1 == LBRACKET)) {
                    	        alt3 = 1;
                    	    }


                    	    } finally { DebugExitDecision(3); }
                    	    if ( alt3 != 1 ) break;

                    	    DebugEnterAlt(1);
                    	    // MapCSS.g:89:29: link_selector
                    	    {
                    	    	DebugLocation(89, 29);
                    	    	PushFollow(Follow._link_selector_in_selector2827);
                    	    	link_selector14 = link_selector();
                    	    	PopFollow();
                    	    	if (state.failed) return retval;
                    	    	if ( (state.backtracking == 0) ) stream_link_selector.Add(link_selector14.Tree);

                    	    }
                    	}

                    	} finally { DebugExitSubRule(3); }

                    	DebugLocation(89, 45);
                    	PushFollow(Follow._simple_selector_in_selector2831);
                    	// The right-hand selector is matched only after every bracketed link
                    	// selector has been taken. This is why the loop above must stop at the
                    	// first token other than LBRACKET.
                    	simple_selector15 = simple_selector();
                    	PopFollow();
                    	if (state.failed) return retval;
                    	if ( (state.backtracking == 0) ) stream_simple_selector.Add(simple_selector15.Tree);


                    	// AST REWRITE
                    	// elements:          simple_selector, link_selector
                    	// token labels:      
                    	// rule labels:       retval
                    	// token list labels: 
                    	// rule list labels:  
                    	// wildcard labels: 
                    	if ( (state.backtracking==0) ) {
                    	retval.Tree = root_0;

                    	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

                    	root_0 = (object)adaptor.Nil();
                    	// 90:7: -> ^( CHILD_COMBINATOR ( simple_selector )+ ( link_selector )* )
                    	{
                    	    DebugLocation(90, 10);
                    	    // MapCSS.g:90:10: ^( CHILD_COMBINATOR ( simple_selector )+ ( link_selector )* )
                    	    {
                    	    object root_1 = (object)adaptor.Nil();
                    	    DebugLocation(90, 13);
                    	    root_1 = (object)adaptor.BecomeRoot((object)adaptor.Create(CHILD_COMBINATOR, "CHILD_COMBINATOR"), root_1);

                    	    DebugLocation(90, 33);
                    	    if ( !(stream_simple_selector.HasNext) ) {
                    	        throw new RewriteEarlyExitException();
                    	    }
                    	    // The output order differs from the input order. Both simple selectors
                    	    // come first, then the link selectors, so A > [L1] B becomes
                    	    // ^(CHILD_COMBINATOR A B L1).
                    	    while ( stream_simple_selector.HasNext ) {
                    	        DebugLocation(90, 33);
                    	        adaptor.AddChild(root_1, stream_simple_selector.NextTree());

                    	    }
                    	    stream_simple_selector.Reset();
                    	    DebugLocation(90, 49);
                    	    // No HasNext check comes before this loop, unlike the simple_selector
                    	    // loop, because (link_selector)* allows none. An empty stream simply
                    	    // adds no children.
                    	    while ( stream_link_selector.HasNext ) {
                    	        DebugLocation(90, 49);
                    	        adaptor.AddChild(root_1, stream_link_selector.NextTree());

                    	    }
                    	    stream_link_selector.Reset();

                    	    adaptor.AddChild(root_0, root_1);
                    	    }

                    	}

                    	retval.Tree = root_0;}
                    }
                    DebugLocation(91, 3);
                    break;
                case 4 :
                    DebugEnterAlt(4);
                    // MapCSS.g:91:5: simple_selector OP_LT simple_selector
                    {
                    	DebugLocation(91, 5);
                    	PushFollow(Follow._simple_selector_in_selector2848);
                    	// The parent form mirrors the child form without link selectors. For A < B
                    	// the tree is ^(PARENT_COMBINATOR A B), with the < token dropped.
                    	simple_selector16 = simple_selector();
                    	PopFollow();
                    	if (state.failed) return retval;
                    	if ( (state.backtracking == 0) ) stream_simple_selector.Add(simple_selector16.Tree);
                    	DebugLocation(91, 20);
                    	OP_LT8=(IToken)Match(input,OP_LT,Follow._OP_LT_in_selector2850); if (state.failed) return retval; 
                    	if ( state.backtracking == 0 ) stream_OP_LT.Add(OP_LT8);

                    	DebugLocation(91, 27);
                    	PushFollow(Follow._simple_selector_in_selector2852);
                    	simple_selector17 = simple_selector();
                    	PopFollow();
                    	if (state.failed) return retval;
                    	if ( (state.backtracking == 0) ) stream_simple_selector.Add(simple_selector17.Tree);


                    	// AST REWRITE
                    	// elements:          simple_selector
                    	// token labels:      
                    	// rule labels:       retval
                    	// token list labels: 
                    	// rule list labels:  
                    	// wildcard labels: 
                    	if ( (state.backtracking==0) ) {
                    	retval.Tree = root_0;

                    	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

                    	root_0 = (object)adaptor.Nil();
                    	// 92:7: -> ^( PARENT_COMBINATOR ( simple_selector )+ )
                    	{
                    	    DebugLocation(92, 10);
                    	    // MapCSS.g:92:10: ^( PARENT_COMBINATOR ( simple_selector )+ )
                    	    {
                    	    object root_1 = (object)adaptor.Nil();
                    	    DebugLocation(92, 13);
                    	    root_1 = (object)adaptor.BecomeRoot((object)adaptor.Create(PARENT_COMBINATOR, "PARENT_COMBINATOR"), root_1);

                    	    DebugLocation(92, 33);
                    	    if ( !(stream_simple_selector.HasNext) ) {
                    	        throw new RewriteEarlyExitException();
                    	    }
                    	    while ( stream_simple_selector.HasNext ) {
                    	        DebugLocation(92, 33);
                    	        adaptor.AddChild(root_1, stream_simple_selector.NextTree());

                    	    }
                    	    stream_simple_selector.Reset();

                    	    adaptor.AddChild(root_0, root_1);
                    	    }

                    	}

                    	retval.Tree = root_0;}
                    }
                    DebugLocation(93, 3);
                    break;

            }
            // LT(-1) is the last token consumed, so Start and Stop together span every token this
            // rule matched.
            retval.Stop = input.LT(-1);

            	if ( state.backtracking == 0 ) 
            	{
            		// RulePostProcessing unwraps a nil root that holds one child.
            		// SetTokenBoundaries then records the rule's token range on the resulting
            		// node. Both are skipped while backtracking, since no tree exists then.
            		retval.Tree = (object)adaptor.RulePostProcessing(root_0);
            		adaptor.SetTokenBoundaries(retval.Tree, (IToken) retval.Start, (IToken)retval.Stop);
            	}

            }

            catch (RecognitionException e) {
              // ReportError emits the message, and Recover skips input toward a token in the
              // current follow sets. The error node spans from the rule's start token to the last
              // token consumed, so callers still receive a tree object.
              ReportError(e);
              Recover(input,e);
              retval.Tree = (object)adaptor.ErrorNode(input, (IToken) retval.Start, input.LT(-1), e);
            
            }
            DebugLocation(94, 3);
        } finally {
            // Runs whether the rule returns normally, returns early on failure, or lets an
            // exception escape, so the debug listener and trace always see the rule exit.
            DebugExitRule(GrammarFileName, "selector");
            TraceOut("selector", 1);
        }
        return retval;

    }
    // $ANTLR end "selector"

    // $ANTLR start "link_selector"
    // MapCSS.g:116:1: link_selector : ( LBRACKET ROLE binary_operator predicate_primitive RBRACKET -> ^( ROLE_SELECTOR binary_operator predicate_primitive ) | LBRACKET INDEX int_operator POSITIVE_INT RBRACKET -> ^( INDEX_SELECTOR int_operator VALUE_INT[$POSITIVE_INT] ) );
    [GrammarRule("link_selector")]
    private AstParserRuleReturnScope<object, IToken> link_selector() {
        // The trace index 2 identifies link_selector, and TraceOut in the finally block matches
        // it.
        TraceIn("link_selector", 2);
        AstParserRuleReturnScope<object, IToken> retval = new AstParserRuleReturnScope<object, IToken>();
        retval.Start = input.LT(1);
        object root_0 = null;

        IToken POSITIVE_INT18 = default(IToken);
        IToken LBRACKET19 = default(IToken);
        IToken ROLE20 = default(IToken);
        IToken RBRACKET22 = default(IToken);
        IToken LBRACKET23 = default(IToken);
        IToken INDEX24 = default(IToken);
        IToken RBRACKET26 = default(IToken);
        AstParserRuleReturnScope<object, IToken> binary_operator21 = default(AstParserRuleReturnScope<object, IToken>);
        AstParserRuleReturnScope<object, IToken> predicate_primitive23 = default(AstParserRuleReturnScope<object, IToken>);
        AstParserRuleReturnScope<object, IToken> int_operator25 = default(AstParserRuleReturnScope<object, IToken>);

        // The bracket, ROLE, INDEX and POSITIVE_INT tokens are recorded in streams, but the
        // rewrites read only the operator and value subtrees. The integer is taken directly from
        // its label instead.
        RewriteRuleTokenStream stream_LBRACKET = new RewriteRuleTokenStream(adaptor,"token LBRACKET");
        RewriteRuleTokenStream stream_ROLE = new RewriteRuleTokenStream(adaptor,"token ROLE");
        RewriteRuleTokenStream stream_RBRACKET = new RewriteRuleTokenStream(adaptor,"token RBRACKET");
        RewriteRuleTokenStream stream_INDEX = new RewriteRuleTokenStream(adaptor,"token INDEX");
        RewriteRuleTokenStream stream_POSITIVE_INT = new RewriteRuleTokenStream(adaptor,"token POSITIVE_INT");
        RewriteRuleSubtreeStream stream_binary_operator = new RewriteRuleSubtreeStream(adaptor,"rule binary_operator");
        RewriteRuleSubtreeStream stream_predicate_primitive = new RewriteRuleSubtreeStream(adaptor,"rule predicate_primitive");
        RewriteRuleSubtreeStream stream_int_operator = new RewriteRuleSubtreeStream(adaptor,"rule int_operator");
        try {
            DebugEnterRule(GrammarFileName, "link_selector");
            DebugLocation(116, 3);
            try {
            	
            	int alt7 = 2;
            	try { DebugEnterDecision(7, false);
            	int LA7_1 = input.LA(1);

            	// Both alternatives open with LBRACKET, so the second token decides: ROLE chooses
            	// alternative 1 and INDEX chooses alternative 2.
            	if ((LA7_1 == LBRACKET)) {
            	    int LA7_2 = input.LA(2);

            	    if ((LA7_2 == ROLE)) {
            	        alt7 = 1;
            	    }
            	    else if ((LA7_2 == INDEX)) {
            	        alt7 = 2;
            	    }
            	    else {
            	        // Any other second token fails the decision. While backtracking this sets
            	        // the failure flag and returns; otherwise it throws, to be caught by the
            	        // handler below.
            	        if (state.backtracking>0) {state.failed=true; return retval;}
            	        // The arguments give decision 7, DFA state 1 and lookahead depth 2,
            	        // meaning the opening bracket matched but the token after it did not.
            	        NoViableAltException nvae = new NoViableAltException("", 7, 1, input, 2);
            	        DebugRecognitionException(nvae);
            	        throw nvae;
            	    }
            	}
            	else {
            	    if (state.backtracking>0) {state.failed=true; return retval;}
            	    // State 0 at depth 1 marks the case where the first token is not LBRACKET at
            	    // all. selector's loop enters this rule only after seeing LBRACKET, so this
            	    // case arises only if the rule is entered some other way.
            	    NoViableAltException nvae = new NoViableAltException("", 7, 0, input, 1);
            	    DebugRecognitionException(nvae);
            	    throw nvae;
            	}
            	} finally { DebugExitDecision(7); }
            switch (alt7) 
            {
                case 1 :
                    DebugEnterAlt(1);
                    // MapCSS.g:116:5: LBRACKET ROLE binary_operator predicate_primitive RBRACKET
                    {
                    	DebugLocation(116, 5);
                    	LBRACKET19=(IToken)Match(input,LBRACKET,Follow._LBRACKET_in_link_selector2872); if (state.failed) return retval; 
                    	if ( state.backtracking == 0 ) stream_LBRACKET.Add(LBRACKET19);

                    	DebugLocation(116, 14);
                    	ROLE20=(IToken)Match(input,ROLE,Follow._ROLE_in_link_selector2874); if (state.failed) return retval; 
                    	if ( state.backtracking == 0 ) stream_ROLE.Add(ROLE20);

                    	DebugLocation(116, 19);
                    	// Each subrule call is wrapped in PushFollow and PopFollow so that error
                    	// recovery inside it can resynchronise on tokens valid in this position.
                    	PushFollow(Follow._binary_operator_in_link_selector2876);
                    	binary_operator21 = binary_operator();
                    	PopFollow();
                    	if (state.failed) return retval;
                    	if ( (state.backtracking == 0) ) stream_binary_operator.Add(binary_operator21.Tree);
                    	DebugLocation(116, 36);
                    	PushFollow(Follow._predicate_primitive_in_link_selector2878);
                    	predicate_primitive23 = predicate_primitive();
                    	PopFollow();
                    	if (state.failed) return retval;
                    	if ( (state.backtracking == 0) ) stream_predicate_primitive.Add(predicate_primitive23.Tree);
                    	DebugLocation(116, 58);
                    	RBRACKET22=(IToken)Match(input,RBRACKET,Follow._RBRACKET_in_link_selector2880); if (state.failed) return retval; 
                    	if ( state.backtracking == 0 ) stream_RBRACKET.Add(RBRACKET22);



                    	// AST REWRITE
                    	// elements:          binary_operator, predicate_primitive
                    	// token labels:      
                    	// rule labels:       retval
                    	// token list labels: 
                    	// rule list labels:  
                    	// wildcard labels: 
                    	if ( (state.backtracking==0) ) {
                    	retval.Tree = root_0;

                    	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

                    	root_0 = (object)adaptor.Nil();
                    	// 117:5: -> ^( ROLE_SELECTOR binary_operator predicate_primitive )
                    	{
                    	    DebugLocation(118, 7);
                    	    // MapCSS.g:118:7: ^( ROLE_SELECTOR binary_operator predicate_primitive )
                    	    {
                    	    object root_1 = (object)adaptor.Nil();
                    	    DebugLocation(118, 9);
                    	    // The role test becomes ^(ROLE_SELECTOR operator value). Each stream
                    	    // received exactly one subtree in this alternative, so NextTree is
                    	    // called once for each without a HasNext check.
                    	    root_1 = (object)adaptor.BecomeRoot((object)adaptor.Create(ROLE_SELECTOR, "ROLE_SELECTOR"), root_1);

                    	    DebugLocation(118, 25);
                    	    adaptor.AddChild(root_1, stream_binary_operator.NextTree());
                    	    DebugLocation(118, 42);
                    	    adaptor.AddChild(root_1, stream_predicate_primitive.NextTree());

                    	    adaptor.AddChild(root_0, root_1);
                    	    }

                    	}

                    	retval.Tree = root_0;}
                    }
                    DebugLocation(119, 5);
                    break;
                case 2 :
                    DebugEnterAlt(2);
                    // MapCSS.g:119:5: LBRACKET INDEX int_operator POSITIVE_INT RBRACKET
                    {
                    	DebugLocation(119, 5);
                    	LBRACKET23=(IToken)Match(input,LBRACKET,Follow._LBRACKET_in_link_selector2896); if (state.failed) return retval; 
                    	if ( state.backtracking == 0 ) stream_LBRACKET.Add(LBRACKET23);

                    	DebugLocation(119, 14);
                    	INDEX24=(IToken)Match(input,INDEX,Follow._INDEX_in_link_selector2898); if (state.failed) return retval; 
                    	if ( state.backtracking == 0 ) stream_INDEX.Add(INDEX24);

                    	DebugLocation(119, 20);
                    	PushFollow(Follow._int_operator_in_link_selector2902);
                    	int_operator25 = int_operator();
                    	PopFollow();
                    	if (state.failed) return retval;
                    	if ( (state.backtracking == 0) ) stream_int_operator.Add(int_operator25.Tree);
                    	DebugLocation(119, 33);
                    	// The positive integer token is kept in its label, because the rewrite
                    	// retypes it rather than copying it from the stream.
                    	POSITIVE_INT18=(IToken)Match(input,POSITIVE_INT,Follow._POSITIVE_INT_in_link_selector2906); if (state.failed) return retval; 
                    	if ( state.backtracking == 0 ) stream_POSITIVE_INT.Add(POSITIVE_INT18);

                    	DebugLocation(119, 45);
                    	RBRACKET26=(IToken)Match(input,RBRACKET,Follow._RBRACKET_in_link_selector2908); if (state.failed) return retval; 
                    	if ( state.backtracking == 0 ) stream_RBRACKET.Add(RBRACKET26);



                    	// AST REWRITE
                    	// elements:          int_operator
                    	// token labels:      
                    	// rule labels:       retval
                    	// token list labels: 
                    	// rule list labels:  
                    	// wildcard labels: 
                    	if ( (state.backtracking==0) ) {
                    	retval.Tree = root_0;

                    	RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

                    	root_0 = (object)adaptor.Nil();
                    	// 120:5: -> ^( INDEX_SELECTOR int_operator VALUE_INT[$POSITIVE_INT] )
                    	{
                    	    DebugLocation(121, 7);
                    	    // MapCSS.g:121:7: ^( INDEX_SELECTOR int_operator VALUE_INT[$POSITIVE_INT] )
                    	    {
                    	    object root_1 = (object)adaptor.Nil();
                    	    DebugLocation(121, 9);
                    	    root_1 = (object)adaptor.BecomeRoot((object)adaptor.Create(INDEX_SELECTOR, "INDEX_SELECTOR"), root_1);

                    	    DebugLocation(121, 25);
                    	    // int_operator returns the operator token as a node, so it becomes the
                    	    // first child of INDEX_SELECTOR.
                    	    adaptor.AddChild(root_1, stream_int_operator.NextTree());
                    	    DebugLocation(121, 38);
                    	    // Creating a node of type VALUE_INT from the POSITIVE_INT token keeps
                    	    // the token's text but changes its type. For tokens LBRACKET INDEX
                    	    // OP_GE POSITIVE_INT("2") RBRACKET the result is ^(INDEX_SELECTOR
                    	    // OP_GE VALUE_INT("2")).
                    	    adaptor.AddChild(root_1, (object)adaptor.Create(VALUE_INT, POSITIVE_INT18));

                    	    adaptor.AddChild(root_0, root_1);
                    	    }

                    	}

                    	retval.Tree = root_0;}
                    }
                    DebugLocation(122, 3);
                    break;

            }
            retval.Stop = input.LT(-1);

            	if ( state.backtracking == 0 ) 
            	{
            		retval.Tree = (object)adaptor.RulePostProcessing(root_0);
            		adaptor.SetTokenBoundaries(retval.Tree, (IToken) retval.Start, (IToken)retval.Stop);
            	}

            }

            catch (RecognitionException e) {
              ReportError(e);
              Recover(input,e);
              // As in selector, a failed match yields an error node spanning the consumed tokens
              // instead of a partial link tree.
              retval.Tree = (object)adaptor.ErrorNode(input, (IToken) retval.Start, input.LT(-1), e);
            
            }
            DebugLocation(123, 3);
        } finally {
            DebugExitRule(GrammarFileName, "link_selector");
            TraceOut("link_selector", 2);
        }
        return retval;

    }
    // $ANTLR end "link_selector"

    // $ANTLR start "layer_id_selector"
    // MapCSS.g:125:1: layer_id_selector : '{' CSS_IDENT -> LAYER_ID_SELECTOR[$CSS_IDENT] ;
    [GrammarRule("layer_id_selector")]
    private AstParserRuleReturnScope<object, IToken> layer_id_selector() {
        TraceIn("layer_id_selector", 3);
        AstParserRuleReturnScope<object, IToken> retval = new AstParserRuleReturnScope<object, IToken>();
        retval.Start = input.LT(1);
        object root_0 = null;

        IToken CSS_IDENT27 = default(IToken);
        IToken char_literal28 = default(IToken);

        // Token type 123 is what this rule matches for the '{' shown in the grammar line above, so
        // the stream takes its name from that number.
        RewriteRuleTokenStream stream_123 = new RewriteRuleTokenStream(adaptor,"token 123");
        RewriteRuleTokenStream stream_CSS_IDENT = new RewriteRuleTokenStream(adaptor,"token CSS_IDENT");

        try {
            DebugEnterRule(GrammarFileName, "layer_id_selector");
            DebugLocation(125, 3);
            try {
            	// MapCSS.g:126:5: ( '{' CSS_IDENT -> LAYER_ID_SELECTOR[$CSS_IDENT] )
            	DebugEnterAlt(1);
            	// MapCSS.g:126:7: '{' CSS_IDENT
            	{
            		DebugLocation(126, 7);
            		// The rule has one alternative and no decision. It matches the opening token
            		// and then an identifier, and no closing token is consumed here.
            		char_literal28=(IToken)Match(input,123,Follow._123_in_layer_id_selector2932); if (state.failed) return retval; 
            		if ( state.backtracking == 0 ) stream_123.Add(char_literal28);

            		DebugLocation(126, 17);
            		CSS_IDENT27=(IToken)Match(input,CSS_IDENT,Follow._CSS_IDENT_in_layer_id_selector2936); if (state.failed) return retval; 
            		if ( state.backtracking == 0 ) stream_CSS_IDENT.Add(CSS_IDENT27);



            		// AST REWRITE
            		// elements:          CSS_IDENT
            		// token labels:      
            		// rule labels:       retval
            		// token list labels: 
            		// rule list labels:  
            		// wildcard labels: 
            		if ( (state.backtracking==0) ) {
            		retval.Tree = root_0;

            		RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval!=null ? retval.Tree : null);

            		root_0 = (object)adaptor.Nil();
            		// 127:5: -> LAYER_ID_SELECTOR[$CSS_IDENT]
            		{
            		    DebugLocation(128, 7);
            		    // The whole result is a single LAYER_ID_SELECTOR node that takes its text
            		    // from the identifier token. The opening brace is dropped, and the node
            		    // has no children.
            		    adaptor.AddChild(root_0, (object)adaptor.Create(LAYER_ID_SELECTOR, CSS_IDENT27));

            		}

            		retval.Tree = root_0;}
            	}
            	DebugLocation(129, 3);

            // Stop is the identifier token when both matches succeed, since it is the last token
            // consumed.
            retval.Stop = input.LT(-1);

            	if ( state.backtracking == 0 ) 
            	{
            		retval.Tree = (object)adaptor.RulePostProcessing(root_0);
            		adaptor.SetTokenBoundaries(retval.Tree, (IToken) retval.Start, (IToken)retval.Stop);
            	}

            }

            catch (RecognitionException e) {
              ReportError(e);
              Recover(input,e);
              retval.Tree = (object)adaptor.ErrorNode(input, (IToken) retval.Start, input.LT(-1), e);
            
            }
            DebugLocation(130, 3);
        } finally {
            DebugExitRule(GrammarFileName, "layer_id_selector");
            TraceOut("layer_id_selector", 3);
        }
        return retval;

    }
    // $ANTLR end "layer_id_selector"

    // $ANTLR start "int_operator"
    // MapCSS.g:139:1: int_operator : ( OP_EQ | OP_NEQ | OP_GE | OP_GT | OP_LE | OP_LT );
    [GrammarRule("int_operator")]
    private AstParserRuleReturnScope<object, IToken> int_operator() {
        TraceIn("int_operator", 4);
        AstParserRuleReturnScope<object, IToken> retval = new AstParserRuleReturnScope<object, IToken>();
        retval.Start = input.LT(1);
        object root_0 = null;

        IToken set29 = default(IToken);

        try {
            DebugEnterRule(GrammarFileName, "int_operator");
            DebugLocation(139, 3);
            try {
            	// MapCSS.g:140:5: ( OP_EQ | OP_NEQ | OP_GE | OP_GT | OP_LE | OP_LT )
            	DebugEnterAlt(1);
            	// MapCSS.g:
            	{
            		// This rule has no rewrite. The nil root is built directly, and the single
            		// matched operator node becomes its only child.
            		root_0 = (object)adaptor.Nil();

            		DebugLocation(140, 5);
            		// The lookahead token is saved before it is consumed, because the tree node is
            		// built from that token afterwards.
            		set29 = (IToken)input.LT(1);
            		// Three checks accept OP_EQ, OP_NEQ, and every token type numbered from OP_GE
            		// to OP_LT inclusive. This equals the grammar's six operators only while
            		// OP_GE, OP_GT, OP_LE and OP_LT keep contiguous type numbers.
            		if ( input.LA(1) == OP_EQ || (input.LA(1) >= OP_GE && input.LA(1) <= OP_LT) || input.LA(1) == OP_NEQ ) 
            		{
            		    input.Consume();
            		    // The node is created from the consumed token, so it keeps that operator's
            		    // type and text. For example, an OP_GE token becomes an OP_GE leaf under
            		    // the caller's INDEX_SELECTOR.
            		    if ( state.backtracking == 0 ) adaptor.AddChild(root_0, (object)adaptor.Create(set29));
            		    // A successful match ends any error-recovery mode, so later errors are
            		    // reported again, and it clears a failure flag left by an earlier
            		    // speculative attempt.
            		    state.errorRecovery = false;state.failed = false;
            		}
            		else 
            		{
            		    // On a token outside the set, backtracking only flags failure. A real
            		    // parse throws MismatchedSetException, which the RecognitionException
            		    // handler below catches.
            		    if ( state.backtracking > 0 ) {state.failed = true; return retval;}
            		    MismatchedSetException mse = new MismatchedSetException(null,input);
            		    DebugRecognitionException(mse);
            		    throw mse;
            		}



            	}

            	retval.Stop = input.LT(-1);

            	if ( state.backtracking == 0 ) 
            	{
            		// The nil root holds exactly one operator node on success, so post-processing
            		// returns that node itself.
            		retval.Tree = (object)adaptor.RulePostProcessing(root_0);
            		adaptor.SetTokenBoundaries(retval.Tree, (IToken) retval.Start, (IToken)retval.Stop);
            	}

            }

            catch (RecognitionException e) {
              ReportError(e);
              Recover(input,e);
              // On a mismatch the caller still gets a node: an error node covering the start token
              // through the last consumed token.
              retval.Tree = (object)adaptor.ErrorNode(input, (IToken) retval.Start, input.LT(-1), e);
            
            }
            DebugLocation(151, 3);
        } finally {
            DebugExitRule(GrammarFileName, "int_operator");
            TraceOut("int_operator", 4);
        }
        return retval;

    }
    // $ANTLR end "int_operator"

}
