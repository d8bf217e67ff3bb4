/*
 * Turns the tokens of one MapCSS property value, and of a boolean expression, into ANTLR syntax
 * trees. single_value looks at the type of the next token, picks one of fifteen alternatives and
 * matches that alternative's tokens. It then rewrites them into a node typed by the kind of value,
 * such as VALUE_INT, VALUE_URL or a VALUE_RGB subtree with three integer children. expr hands all
 * its work to logicalExpression. Both methods share the parser's input stream, tree adaptor and
 * backtracking state: while state.backtracking is above zero, no trees are built and failures come
 * back through state.failed instead of exceptions. A recognition error is reported, recovered from
 * and replaced by an error node that spans the rule's tokens.
 */
using Antlr.Runtime;
using Antlr.Runtime.Tree;

namespace OsmSharp.UI.Elements.MapCSS;

public partial class MapCSSParser : Parser
{
    #region Rule return scope 

    /// <summary>
    /// Reads one value from the input and returns its tree in retval.Tree. The first lookahead
    /// token alone picks the alternative. Every alternative except cssident replaces the matched
    /// tokens with a new node whose type names the kind of value. For example, a PIXELS token
    /// becomes a VALUE_PIXELS node that carries the same token, so its text and position are kept
    /// while its type changes.
    /// </summary>
    [GrammarRule("single_value")]
    private AstParserRuleReturnScope<object, IToken> single_value()
    {
        AstParserRuleReturnScope<object, IToken> retval = new AstParserRuleReturnScope<object, IToken>();
        // Start records the first token of this value, so the final tree and any error node can be
        // tied to the exact span of input this rule covered.
        retval.Start = input.LT(1);
        // root_0 holds the tree under construction; each alternative resets it to a nil list node
        // before adding children, and it is post-processed once at the end.
        object root_0 = default(object);

        // q, r and s hold the three colour components and are shared by the rgb and rgba
        // alternatives, which is sound because exactly one alternative runs per call.
        IToken q = default(IToken);
        IToken r = default(IToken);
        IToken s = default(IToken);
        IToken HEXCOLOR22 = default(IToken);
        IToken OSM_TAG24 = default(IToken);

        IToken POSITIVE_INT1 = default(IToken);
        IToken NEGATIVE_INT2 = default(IToken);
        IToken POSITIVE_FLOAT3 = default(IToken);
        IToken NEGATIVE_FLOAT4 = default(IToken);
        IToken INCREMENT5 = default(IToken);
        IToken POINTS6 = default(IToken);
        IToken PIXELS7 = default(IToken);
        IToken PERCENTAGE8 = default(IToken);
        IToken URL9 = default(IToken);
        IToken RGB10 = default(IToken);
        IToken char_literal11 = default(IToken);
        IToken char_literal12 = default(IToken);
        IToken char_literal13 = default(IToken);
        IToken char_literal14 = default(IToken);
        IToken RGBA15 = default(IToken);
        IToken char_literal16 = default(IToken);
        IToken char_literal17 = default(IToken);
        IToken char_literal18 = default(IToken);
        IToken char_literal19 = default(IToken);
        IToken char_literal21 = default(IToken);
        AstParserRuleReturnScope<object, IToken> num20 = default(AstParserRuleReturnScope<object, IToken>);
        AstParserRuleReturnScope<object, IToken> quoted23 = default(AstParserRuleReturnScope<object, IToken>);
        AstParserRuleReturnScope<object, IToken> cssident25 = default(AstParserRuleReturnScope<object, IToken>);

        // These streams collect matched tokens and subtrees only when not backtracking; the
        // rewrites below build their nodes directly from the token variables captured during
        // matching.
        RewriteRuleTokenStream stream_POSITIVE_INT = new RewriteRuleTokenStream(adaptor, "token POSITIVE_INT");
        RewriteRuleTokenStream stream_NEGATIVE_INT = new RewriteRuleTokenStream(adaptor, "token NEGATIVE_INT");
        RewriteRuleTokenStream stream_POSITIVE_FLOAT = new RewriteRuleTokenStream(adaptor, "token POSITIVE_FLOAT");
        RewriteRuleTokenStream stream_NEGATIVE_FLOAT = new RewriteRuleTokenStream(adaptor, "token NEGATIVE_FLOAT");
        RewriteRuleTokenStream stream_INCREMENT = new RewriteRuleTokenStream(adaptor, "token INCREMENT");
        RewriteRuleTokenStream stream_POINTS = new RewriteRuleTokenStream(adaptor, "token POINTS");
        RewriteRuleTokenStream stream_PIXELS = new RewriteRuleTokenStream(adaptor, "token PIXELS");
        RewriteRuleTokenStream stream_PERCENTAGE = new RewriteRuleTokenStream(adaptor, "token PERCENTAGE");
        RewriteRuleTokenStream stream_URL = new RewriteRuleTokenStream(adaptor, "token URL");
        RewriteRuleTokenStream stream_RGB = new RewriteRuleTokenStream(adaptor, "token RGB");
        RewriteRuleTokenStream stream_117 = new RewriteRuleTokenStream(adaptor, "token 117");
        RewriteRuleTokenStream stream_119 = new RewriteRuleTokenStream(adaptor, "token 119");
        RewriteRuleTokenStream stream_118 = new RewriteRuleTokenStream(adaptor, "token 118");
        RewriteRuleTokenStream stream_RGBA = new RewriteRuleTokenStream(adaptor, "token RGBA");
        RewriteRuleTokenStream stream_HEXCOLOR = new RewriteRuleTokenStream(adaptor, "token HEXCOLOR");
        RewriteRuleTokenStream stream_OSM_TAG = new RewriteRuleTokenStream(adaptor, "token OSM_TAG");
        RewriteRuleSubtreeStream stream_num = new RewriteRuleSubtreeStream(adaptor, "rule num");
        RewriteRuleSubtreeStream stream_quoted = new RewriteRuleSubtreeStream(adaptor, "rule quoted");
        try
        {
            // MapCSS.g:68:5: ( POSITIVE_INT -> VALUE_INT[$POSITIVE_INT] | NEGATIVE_INT -> VALUE_INT[$NEGATIVE_INT] | POSITIVE_FLOAT -> VALUE_FLOAT[$POSITIVE_FLOAT] | NEGATIVE_FLOAT -> VALUE_FLOAT[$NEGATIVE_FLOAT] | INCREMENT -> VALUE_INCREMENT[$INCREMENT] | POINTS -> VALUE_POINTS[$POINTS] | PIXELS -> VALUE_PIXELS[$PIXELS] | PERCENTAGE -> VALUE_PERCENTAGE[$PERCENTAGE] | URL -> VALUE_URL[_extractUrl($URL)] | RGB '(' q= POSITIVE_INT ',' r= POSITIVE_INT ',' s= POSITIVE_INT ')' -> ^( VALUE_RGB VALUE_INT[$q] VALUE_INT[$r] VALUE_INT[$s] ) | RGBA '(' q= POSITIVE_INT ',' r= POSITIVE_INT ',' s= POSITIVE_INT ',' num ')' -> ^( VALUE_RGBA VALUE_INT[$q] VALUE_INT[$r] VALUE_INT[$s] VALUE_FLOAT[$num.text] ) | HEXCOLOR -> ^( VALUE_RGB VALUE_INT[_red( $HEXCOLOR )] VALUE_INT[_green( $HEXCOLOR )] VALUE_INT[_blue( $HEXCOLOR )] ) | quoted -> VALUE_QUOTED[$quoted.text] | OSM_TAG -> VALUE_KEYWORD[$OSM_TAG] | cssident )
            int alt1 = 15;
            // Prediction needs a single token of lookahead because each token type maps to one
            // alternative. DQUOTED_STRING and token type 90 both lead to the quoted rule, and
            // token type 9 leads to cssident.
            switch (input.LA(1))
            {
            case POSITIVE_INT:
                alt1 = 1;
                break;
            case NEGATIVE_INT:
                alt1 = 2;
                break;
            case POSITIVE_FLOAT:
                alt1 = 3;
                break;
            case NEGATIVE_FLOAT:
                alt1 = 4;
                break;
            case INCREMENT:
                alt1 = 5;
                break;
            case POINTS:
                alt1 = 6;
                break;
            case PIXELS:
                alt1 = 7;
                break;
            case PERCENTAGE:
                alt1 = 8;
                break;
            case URL:
                alt1 = 9;
                break;
            case RGB:
                alt1 = 10;
                break;
            case RGBA:
                alt1 = 11;
                break;
            case HEXCOLOR:
                alt1 = 12;
                break;
            case DQUOTED_STRING:
            case 90:
                alt1 = 13;
                break;
            case OSM_TAG:
                alt1 = 14;
                break;
            case 9:
                alt1 = 15;
                break;
            // When the lookahead token fits no alternative, a speculative parse only flags the
            // failure and returns the empty retval. A real parse throws NoViableAltException,
            // which the handler at the end of this method catches; it reports the error and builds
            // an error node.
            default:
                if (state.backtracking > 0)
                {
                    state.failed = true;
                    return retval;
                }
                NoViableAltException nvae_d1s0 =
                    new NoViableAltException("", 30, 0, input, 1);

                throw nvae_d1s0;
            }

            // Runs the alternative chosen above; every alternative leaves root_0 holding a nil
            // root with the new value as its child.
            switch (alt1)
            {
            case 1:
                // MapCSS.g:68:7: POSITIVE_INT
                {
                    // Match consumes the token when it has the expected type. While backtracking,
                    // a mismatch sets state.failed instead of throwing, so every Match is followed
                    // by a failed check that unwinds at once with the partial retval.
                    POSITIVE_INT1 = (IToken)Match(input, POSITIVE_INT, Follow._POSITIVE_INT_in_single_value4163); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_POSITIVE_INT.Add(POSITIVE_INT1);

                    // Trees are built only outside backtracking, so speculative parses allocate no
                    // nodes and change nothing a later real parse depends on.
                    if (state.backtracking == 0)
                    {
                        retval.Tree = root_0;
                        RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval != null ? retval.Tree : null);

                        // The nil root acts as a flat list. RulePostProcessing at the end turns a
                        // nil root with one child into that child, so the caller receives the
                        // VALUE_INT node itself and not a wrapper.
                        root_0 = (object)adaptor.Nil();

                        // The POSITIVE_INT token keeps its text and position, so an input token
                        // with text "12" becomes a VALUE_INT node whose text is still "12".
                        adaptor.AddChild(root_0, (object)adaptor.Create(VALUE_INT, POSITIVE_INT1));

                        retval.Tree = root_0;
                    }
                }
                break;
            case 2:
                // MapCSS.g:69:7: NEGATIVE_INT
                {
                    NEGATIVE_INT2 = (IToken)Match(input, NEGATIVE_INT, Follow._NEGATIVE_INT_in_single_value4186); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_NEGATIVE_INT.Add(NEGATIVE_INT2);

                    if (state.backtracking == 0)
                    {
                        retval.Tree = root_0;
                        RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval != null ? retval.Tree : null);

                        root_0 = (object)adaptor.Nil();

                        // Negative integers share the VALUE_INT node type with positive ones; the
                        // sign stays only in the token text, so whatever reads the tree must parse
                        // it from there.
                        adaptor.AddChild(root_0, (object)adaptor.Create(VALUE_INT, NEGATIVE_INT2));

                        retval.Tree = root_0;
                    }
                }
                break;
            case 3:
                // MapCSS.g:70:7: POSITIVE_FLOAT
                {
                    POSITIVE_FLOAT3 = (IToken)Match(input, POSITIVE_FLOAT, Follow._POSITIVE_FLOAT_in_single_value4209); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_POSITIVE_FLOAT.Add(POSITIVE_FLOAT3);

                    if (state.backtracking == 0)
                    {
                        retval.Tree = root_0;
                        RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval != null ? retval.Tree : null);

                        root_0 = (object)adaptor.Nil();

                        // Positive and negative floats both become VALUE_FLOAT, and, as with
                        // integers, only the token text tells them apart.
                        adaptor.AddChild(root_0, (object)adaptor.Create(VALUE_FLOAT, POSITIVE_FLOAT3));

                        retval.Tree = root_0;
                    }
                }
                break;
            case 4:
                // MapCSS.g:71:7: NEGATIVE_FLOAT
                {
                    NEGATIVE_FLOAT4 = (IToken)Match(input, NEGATIVE_FLOAT, Follow._NEGATIVE_FLOAT_in_single_value4230); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_NEGATIVE_FLOAT.Add(NEGATIVE_FLOAT4);

                    if (state.backtracking == 0)
                    {
                        retval.Tree = root_0;
                        RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval != null ? retval.Tree : null);

                        root_0 = (object)adaptor.Nil();

                        adaptor.AddChild(root_0, (object)adaptor.Create(VALUE_FLOAT, NEGATIVE_FLOAT4));

                        retval.Tree = root_0;
                    }
                }
                break;
            case 5:
                // MapCSS.g:72:7: INCREMENT
                {
                    INCREMENT5 = (IToken)Match(input, INCREMENT, Follow._INCREMENT_in_single_value4252); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_INCREMENT.Add(INCREMENT5);

                    if (state.backtracking == 0)
                    {
                        retval.Tree = root_0;
                        RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval != null ? retval.Tree : null);

                        root_0 = (object)adaptor.Nil();

                        // INCREMENT keeps its own node type, VALUE_INCREMENT, so consumers can
                        // tell it from a plain number even though both carry numeric text.
                        adaptor.AddChild(root_0, (object)adaptor.Create(VALUE_INCREMENT, INCREMENT5));

                        retval.Tree = root_0;
                    }
                }
                break;
            case 6:
                // MapCSS.g:73:7: POINTS
                {
                    POINTS6 = (IToken)Match(input, POINTS, Follow._POINTS_in_single_value4278); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_POINTS.Add(POINTS6);

                    if (state.backtracking == 0)
                    {
                        retval.Tree = root_0;
                        RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval != null ? retval.Tree : null);

                        root_0 = (object)adaptor.Nil();

                        // POINTS, PIXELS and PERCENTAGE each get their own node type, so the unit
                        // is carried by the node type while the token text passes through
                        // unchanged.
                        adaptor.AddChild(root_0, (object)adaptor.Create(VALUE_POINTS, POINTS6));

                        retval.Tree = root_0;
                    }
                }
                break;
            case 7:
                // MapCSS.g:74:7: PIXELS
                {
                    PIXELS7 = (IToken)Match(input, PIXELS, Follow._PIXELS_in_single_value4295); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_PIXELS.Add(PIXELS7);

                    if (state.backtracking == 0)
                    {
                        retval.Tree = root_0;
                        RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval != null ? retval.Tree : null);

                        root_0 = (object)adaptor.Nil();

                        adaptor.AddChild(root_0, (object)adaptor.Create(VALUE_PIXELS, PIXELS7));

                        retval.Tree = root_0;
                    }
                }
                break;
            case 8:
                // MapCSS.g:75:7: PERCENTAGE
                {
                    PERCENTAGE8 = (IToken)Match(input, PERCENTAGE, Follow._PERCENTAGE_in_single_value4315); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_PERCENTAGE.Add(PERCENTAGE8);

                    if (state.backtracking == 0)
                    {
                        retval.Tree = root_0;
                        RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval != null ? retval.Tree : null);

                        root_0 = (object)adaptor.Nil();

                        adaptor.AddChild(root_0, (object)adaptor.Create(VALUE_PERCENTAGE, PERCENTAGE8));

                        retval.Tree = root_0;
                    }
                }
                break;
            case 9:
                // MapCSS.g:76:7: URL
                {
                    URL9 = (IToken)Match(input, URL, Follow._URL_in_single_value4330); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_URL.Add(URL9);

                    if (state.backtracking == 0)
                    {
                        retval.Tree = root_0;
                        RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval != null ? retval.Tree : null);

                        root_0 = (object)adaptor.Nil();

                        // Unlike the other single-token alternatives, the node's token comes from
                        // _extractUrl(URL9) and not from the raw URL token, so its text is
                        // whatever that helper returns.
                        adaptor.AddChild(root_0, (object)adaptor.Create(VALUE_URL, _extractUrl(URL9)));

                        retval.Tree = root_0;
                    }
                }
                break;
            case 10:
                // MapCSS.g:77:7: RGB '(' q= POSITIVE_INT ',' r= POSITIVE_INT ',' s= POSITIVE_INT ')'
                {
                    // Tokens must come in exact order: RGB, '(' as type 117, three POSITIVE_INT
                    // tokens separated by ',' as type 119, then ')' as type 118. A negative or
                    // fractional component fails to match here.
                    RGB10 = (IToken)Match(input, RGB, Follow._RGB_in_single_value4345); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_RGB.Add(RGB10);

                    char_literal11 = (IToken)Match(input, 117, Follow._117_in_single_value4347); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_117.Add(char_literal11);

                    q = (IToken)Match(input, POSITIVE_INT, Follow._POSITIVE_INT_in_single_value4351); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_POSITIVE_INT.Add(q);

                    char_literal12 = (IToken)Match(input, 119, Follow._119_in_single_value4353); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_119.Add(char_literal12);

                    r = (IToken)Match(input, POSITIVE_INT, Follow._POSITIVE_INT_in_single_value4357); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_POSITIVE_INT.Add(r);

                    char_literal13 = (IToken)Match(input, 119, Follow._119_in_single_value4359); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_119.Add(char_literal13);

                    s = (IToken)Match(input, POSITIVE_INT, Follow._POSITIVE_INT_in_single_value4363); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_POSITIVE_INT.Add(s);

                    char_literal14 = (IToken)Match(input, 118, Follow._118_in_single_value4365); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_118.Add(char_literal14);

                    if (state.backtracking == 0)
                    {
                        retval.Tree = root_0;
                        RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval != null ? retval.Tree : null);

                        root_0 = (object)adaptor.Nil();

                        // MapCSS.g:78:11: ^( VALUE_RGB VALUE_INT[$q] VALUE_INT[$r] VALUE_INT[$s] )
                        {
                            object root_1 = (object)adaptor.Nil();
                            // BecomeRoot makes the VALUE_RGB node the parent, so the components
                            // attach as its children in q, r, s order. For example, components
                            // "255", "0" and "128" give ^(VALUE_RGB 255 0 128).
                            root_1 = (object)adaptor.BecomeRoot((object)adaptor.Create(VALUE_RGB, "VALUE_RGB"), root_1);

                            adaptor.AddChild(root_1, (object)adaptor.Create(VALUE_INT, q));
                            adaptor.AddChild(root_1, (object)adaptor.Create(VALUE_INT, r));
                            adaptor.AddChild(root_1, (object)adaptor.Create(VALUE_INT, s));

                            // Hanging the subtree under the nil root_0 means post-processing hands
                            // the VALUE_RGB node itself back as the rule's tree.
                            adaptor.AddChild(root_0, root_1);
                        }

                        retval.Tree = root_0;
                    }
                }
                break;
            case 11:
                // MapCSS.g:80:7: RGBA '(' q= POSITIVE_INT ',' r= POSITIVE_INT ',' s= POSITIVE_INT ',' num ')'
                {
                    // Same token sequence as rgb(), except that a fourth ',' follows the third
                    // integer and the alpha part is parsed by the num rule before the closing ')'.
                    RGBA15 = (IToken)Match(input, RGBA, Follow._RGBA_in_single_value4408); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_RGBA.Add(RGBA15);

                    char_literal16 = (IToken)Match(input, 117, Follow._117_in_single_value4410); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_117.Add(char_literal16);

                    q = (IToken)Match(input, POSITIVE_INT, Follow._POSITIVE_INT_in_single_value4414); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_POSITIVE_INT.Add(q);

                    char_literal17 = (IToken)Match(input, 119, Follow._119_in_single_value4416); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_119.Add(char_literal17);

                    r = (IToken)Match(input, POSITIVE_INT, Follow._POSITIVE_INT_in_single_value4420); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_POSITIVE_INT.Add(r);

                    char_literal18 = (IToken)Match(input, 119, Follow._119_in_single_value4422); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_119.Add(char_literal18);

                    s = (IToken)Match(input, POSITIVE_INT, Follow._POSITIVE_INT_in_single_value4426); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_POSITIVE_INT.Add(s);

                    char_literal19 = (IToken)Match(input, 119, Follow._119_in_single_value4428); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_119.Add(char_literal19);

                    // PushFollow records which tokens may follow num, so error recovery inside num
                    // can resynchronise. PopFollow always runs right after the call, which is why
                    // state.failed is checked only once the follow stack is balanced again.
                    PushFollow(Follow._num_in_single_value4432);
                    num20 = num();
                    PopFollow();

                    if (state.failed) return retval;
                    if (state.backtracking == 0) stream_num.Add(num20.Tree);
                    char_literal21 = (IToken)Match(input, 118, Follow._118_in_single_value4434); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_118.Add(char_literal21);

                    if (state.backtracking == 0)
                    {
                        retval.Tree = root_0;
                        RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval != null ? retval.Tree : null);

                        root_0 = (object)adaptor.Nil();

                        // MapCSS.g:81:11: ^( VALUE_RGBA VALUE_INT[$q] VALUE_INT[$r] VALUE_INT[$s] VALUE_FLOAT[$num.text] )
                        {
                            object root_1 = (object)adaptor.Nil();
                            // The RGBA tree has four children: the three integer components, then
                            // the alpha as VALUE_FLOAT.
                            root_1 = (object)adaptor.BecomeRoot((object)adaptor.Create(VALUE_RGBA, "VALUE_RGBA"), root_1);

                            adaptor.AddChild(root_1, (object)adaptor.Create(VALUE_INT, q));
                            adaptor.AddChild(root_1, (object)adaptor.Create(VALUE_INT, r));
                            adaptor.AddChild(root_1, (object)adaptor.Create(VALUE_INT, s));
                            // The alpha child is built from the source text between num's first
                            // and last token, not from num's tree. So an alpha written "0.5"
                            // yields a VALUE_FLOAT node with text "0.5", whatever shape num gave
                            // it.
                            adaptor.AddChild(root_1, (object)adaptor.Create(VALUE_FLOAT, (num20 != null ? input.ToString(num20.Start, num20.Stop) : null)));

                            adaptor.AddChild(root_0, root_1);
                        }

                        retval.Tree = root_0;
                    }
                }
                break;
            case 12:
                // MapCSS.g:83:7: HEXCOLOR
                {
                    // A single HEXCOLOR token is expanded into the same VALUE_RGB shape that the
                    // rgb() alternative builds, so later stages see one colour form whichever
                    // spelling the input used.
                    HEXCOLOR22 = (IToken)Match(input, HEXCOLOR, Follow._HEXCOLOR_in_single_value4469); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_HEXCOLOR.Add(HEXCOLOR22);

                    if (state.backtracking == 0)
                    {
                        retval.Tree = root_0;
                        RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval != null ? retval.Tree : null);

                        root_0 = (object)adaptor.Nil();

                        // MapCSS.g:84:13: ^( VALUE_RGB VALUE_INT[_red( $HEXCOLOR )] VALUE_INT[_green( $HEXCOLOR )] VALUE_INT[_blue( $HEXCOLOR )] )
                        {
                            object root_1 = (object)adaptor.Nil();
                            root_1 = (object)adaptor.BecomeRoot((object)adaptor.Create(VALUE_RGB, "VALUE_RGB"), root_1);

                            // Each component node takes its token from _red, _green or _blue
                            // applied to the same HEXCOLOR token, in that order, matching the q,
                            // r, s order of the rgb() alternative.
                            adaptor.AddChild(root_1, (object)adaptor.Create(VALUE_INT, _red(HEXCOLOR22)));
                            adaptor.AddChild(root_1, (object)adaptor.Create(VALUE_INT, _green(HEXCOLOR22)));
                            adaptor.AddChild(root_1, (object)adaptor.Create(VALUE_INT, _blue(HEXCOLOR22)));

                            adaptor.AddChild(root_0, root_1);
                        }

                        retval.Tree = root_0;
                    }
                }
                break;
            case 13:
                // MapCSS.g:90:7: quoted
                {
                    // The quoted rule is used for both DQUOTED_STRING and token type 90, so its
                    // own rule decides which of the two forms it accepts.
                    PushFollow(Follow._quoted_in_single_value4494);
                    quoted23 = quoted();
                    PopFollow();

                    if (state.failed) return retval;
                    if (state.backtracking == 0) stream_quoted.Add(quoted23.Tree);

                    if (state.backtracking == 0)
                    {
                        retval.Tree = root_0;
                        RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval != null ? retval.Tree : null);

                        root_0 = (object)adaptor.Nil();

                        // The VALUE_QUOTED node takes the source text of the whole span the quoted
                        // rule matched, so its node text is that raw span and not the tree the
                        // quoted rule built.
                        adaptor.AddChild(root_0, (object)adaptor.Create(VALUE_QUOTED, (quoted23 != null ? input.ToString(quoted23.Start, quoted23.Stop) : null)));

                        retval.Tree = root_0;
                    }
                }
                break;
            case 14:
                // MapCSS.g:92:7: OSM_TAG
                {
                    OSM_TAG24 = (IToken)Match(input, OSM_TAG, Follow._OSM_TAG_in_single_value4526); if (state.failed) return retval;
                    if (state.backtracking == 0) stream_OSM_TAG.Add(OSM_TAG24);

                    if (state.backtracking == 0)
                    {
                        retval.Tree = root_0;
                        RewriteRuleSubtreeStream stream_retval = new RewriteRuleSubtreeStream(adaptor, "rule retval", retval != null ? retval.Tree : null);

                        root_0 = (object)adaptor.Nil();

                        // An OSM_TAG token becomes a VALUE_KEYWORD node that keeps the token's
                        // text.
                        adaptor.AddChild(root_0, (object)adaptor.Create(VALUE_KEYWORD, OSM_TAG24));

                        retval.Tree = root_0;
                    }
                }
                break;
            case 15:
                // MapCSS.g:94:7: cssident
                {
                    // This alternative has no rewrite: cssident's tree is added unchanged under
                    // the nil root, so the rule returns whatever cssident built.
                    root_0 = (object)adaptor.Nil();

                    PushFollow(Follow._cssident_in_single_value4556);
                    cssident25 = cssident();
                    PopFollow();

                    if (state.failed) return retval;
                    if (state.backtracking == 0) adaptor.AddChild(root_0, cssident25.Tree);

                }
                break;
            }
            // LT(-1) is the last token consumed, so the span from Start to Stop covers every token
            // this value matched.
            retval.Stop = input.LT(-1);

            if (state.backtracking == 0)
            {

                // Post-processing drops the nil wrapper around a single child. SetTokenBoundaries
                // then records the matched token range on the resulting tree, which later stages
                // can use to recover source text or positions.
                retval.Tree = (object)adaptor.RulePostProcessing(root_0);
                adaptor.SetTokenBoundaries(retval.Tree, (IToken)retval.Start, (IToken)retval.Stop);
            }

        }

        catch (RecognitionException re)
        {
            // ReportError reports the problem, Recover skips input to resynchronise, and the error
            // node replaces any partial tree. It covers the tokens from Start to the last one
            // consumed, so a caller receives a tree even after a syntax error.
            ReportError(re);
            Recover(input, re);
            retval.Tree = (object)adaptor.ErrorNode(input, (IToken)retval.Start, input.LT(-1), re);

        }

        // After a failed speculative parse, retval comes back without a built tree, so callers
        // must check state.failed before using it.
        return retval;
    }

    /// <summary>
    /// Parses a complete expression by delegating to logicalExpression. It wraps the result in its
    /// own rule scope, so the expression tree carries token boundaries from this rule's Start to
    /// its Stop.
    /// </summary>
    [GrammarRule("expr")]
    private AstParserRuleReturnScope<object, IToken> expr()
    {
        AstParserRuleReturnScope<object, IToken> retval = new AstParserRuleReturnScope<object, IToken>();
        retval.Start = input.LT(1);
        object root_0 = default(object);

        AstParserRuleReturnScope<object, IToken> logicalExpression1 = default(AstParserRuleReturnScope<object, IToken>);
        try
        {
            // MapCSS.g:110:6: logicalExpression
            {
                // The nil root has exactly one child, the logicalExpression tree, so
                // post-processing below returns that tree unwrapped.
                root_0 = (object)adaptor.Nil();

                PushFollow(Follow._logicalExpression_in_expr4577);
                logicalExpression1 = logicalExpression();
                PopFollow();

                // A speculative failure in logicalExpression unwinds here at once, leaving this
                // rule's tree unset.
                if (state.failed) return retval;
                if (state.backtracking == 0) adaptor.AddChild(root_0, logicalExpression1.Tree);

            }
            retval.Stop = input.LT(-1);

            if (state.backtracking == 0)
            {

                // As in single_value, the tree and its token boundaries are set only outside
                // backtracking.
                retval.Tree = (object)adaptor.RulePostProcessing(root_0);
                adaptor.SetTokenBoundaries(retval.Tree, (IToken)retval.Start, (IToken)retval.Stop);
            }

        }

        catch (RecognitionException re)
        {
            // Errors thrown from logicalExpression's matching that are not handled there end up
            // here and become one error node for the whole expression.
            ReportError(re);
            Recover(input, re);
            retval.Tree = (object)adaptor.ErrorNode(input, (IToken)retval.Start, input.LT(-1), re);

        }

        return retval;
    }

    #endregion
}
