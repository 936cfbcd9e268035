/*
 * Drives SQL autocompletion in one editor view. Each buffer change is matched against a chain of
 * context parsers, and the first context that yields suggestions fills the popup with aliases,
 * columns, procedures, functions, join conditions or tables read from metadata caches for the
 * active connection. Commit turns the popup's selected item into a text edit whose span and text
 * depend on the item kind, and some commits chain a further popup or a function-call expansion.
 * The counter _requestVersion lets completion lookups drop results that a newer request, commit,
 * cancel or caret move has overtaken. Definition requests from the popup load object text and show
 * it only while the same item is still selected.
 */
using selreLor.Diagnostics;
using selreLor.Metadata;
using selreLor.Settings;
using selreLor.Snippets;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace selreLor.Autocomplete
{
    /// <summary>
    /// Owns one popup per text view and subscribes to buffer, caret and close events in its
    /// constructor. Methods started from event handlers run as async void, so each either catches
    /// its own exceptions or is awaited inside a caller's try block.
    /// </summary>
    internal sealed class SqlCompletionController : IDisposable, ISqlCompletionHandler
    {
        private readonly IWpfTextView _textView;
        /// <summary>
        /// Created by the constructor and never replaced. Every suggestion list, definition preview
        /// and selected-item read goes through it.
        /// </summary>
        private readonly SqlCompletionPopup _popup;

        /// <summary>
        /// True only while Commit or ExpandCommittedFunction applies its own edit. While it is set,
        /// OnTextBufferChanged ignores the resulting change and OnCaretPositionChanged ignores the
        /// caret move, so an inserted completion neither starts a new lookup nor closes a follow-up
        /// popup.
        /// </summary>
        private bool _isCommitting;
        /// <summary>
        /// Set for the whole run of OnTextBufferChanged, including its awaits, and cleared in its
        /// finally block. While it is set, caret moves produced by typing do not close the popup.
        /// </summary>
        private bool _isTextChanging;

        /// <summary>
        /// Raised for each request started by a buffer change, by ShowAliasColumnCompletion or by
        /// ShowInsertColumnCompletion, and also on commit, cancel and a closing caret move. A
        /// lookup given a version compares it with this field after its awaits and shows nothing on
        /// a mismatch. Example: typing 'o' starts request 5 and typing 'r' starts request 6, so
        /// results for 'o' that arrive later are discarded.
        /// </summary>
        private int _requestVersion;

        /// <summary>
        /// Wires the popup's commit and definition events and the view's buffer, caret and close
        /// events to this controller. No lookup runs until the first buffer change.
        /// </summary>
        public SqlCompletionController(IWpfTextView textView)
        {
            _textView = textView;
            _popup = new SqlCompletionPopup(textView);

            _popup.CommitRequested += OnPopupCommitRequested;
            _popup.DefinitionRequested += OnPopupDefinitionRequested;
            _popup.QuickDefinitionRequested += OnPopupQuickDefinitionRequested;

            _textView.TextBuffer.Changed += OnTextBufferChanged;
            _textView.Caret.PositionChanged += OnCaretPositionChanged;
            _textView.Closed += OnTextViewClosed;
        }

        /// <summary>
        /// Treats every buffer change as a completion request. For each change the caret is taken
        /// to sit at the end of the new text, and the text up to that point goes through the
        /// parsers in a fixed order: alias, insert column, update alias column, update, update SET,
        /// qualified column, unqualified column, procedure, function, then join condition and table
        /// name, which need an active connection. The first branch that shows a popup returns; the
        /// other branches fall through to the next one.
        /// </summary>
        private async void OnTextBufferChanged(object sender, Microsoft.VisualStudio.Text.TextContentChangedEventArgs e)
        {
            // Edits applied by Commit or ExpandCommittedFunction also raise this event. Skipping
            // them keeps an inserted completion from starting a lookup of its own.
            if (_isCommitting)
            {
                return;
            }

            if (_textView.IsClosed)
            {
                return;
            }

            if (e.Changes.Count == 0)
            {
                return;
            }

            // Set before the first await, so caret moves caused by this same keystroke are ignored
            // by OnCaretPositionChanged.
            _isTextChanging = true;

            // The captured value is passed to every lookup below. A later keystroke raises the
            // field and makes this request's results stale.
            int requestVersion = ++_requestVersion;

            try
            {
                var snapshot = e.After;

                foreach (var change in e.Changes)
                {
                    // Example: typing one character at offset 10 gives NewPosition 10 and
                    // NewLength 1, so the caret is taken to be 11. A deletion has NewLength 0,
                    // which leaves the caret at NewPosition.
                    int currentCaretPosition = change.NewPosition + change.NewLength;
                    if (change.NewLength > 0)
                    {
                        string insertedText = e.After.GetText(change.NewPosition, change.NewLength);
                        // A typed line break or tab closes the popup and skips the parsers for
                        // that change, so such a keystroke never opens suggestions.
                        if (insertedText == "\r" || insertedText == "\n" || insertedText == "\r\n" || insertedText == "\t")
                        {
                            _popup.Close();
                            continue;
                        }
                    }

                    // A position outside the after-snapshot cannot be read with GetText, so that
                    // change is skipped and the loop moves on.
                    if (currentCaretPosition < 0 || currentCaretPosition > snapshot.Length)
                    {
                        continue;
                    }

                    // All contexts are parsed up front. Statement-scoped parsers receive only the
                    // current statement before the caret, while the join, alias and table parsers
                    // receive the whole buffer before the caret.
                    var textBeforeCaret = snapshot.GetText(0, currentCaretPosition);
                    var currentStatementText = SqlStatementScopeParser.GetCurrentStatementText(textBeforeCaret);
                    var insertColumnContext = SqlInsertColumnCompletionContextParser.Parse(currentStatementText);
                    var updateContext = SqlUpdateCompletionContextParser.Parse(currentStatementText);
                    var updateSetContext = SqlUpdateSetContextParser.Parse(currentStatementText);
                    var joinConditionContext = SqlJoinConditionContextParser.Parse(textBeforeCaret);
                    var aliasCompletionContext = SqlAliasCompletionContextParser.Parse(textBeforeCaret);
                    var tableContext = SqlCompletionContextParser.Parse(textBeforeCaret);

                    // fullCurrentStatement is the statement around the caret, cut from the whole
                    // buffer. It therefore also holds text after the caret, such as a FROM clause
                    // that follows the select list.
                    var fullText = snapshot.GetText();
                    var fullCurrentStatement = SqlStatementScopeParser.GetCurrentStatementText(fullText, currentCaretPosition);

                    if (aliasCompletionContext != null)
                    {
                        // While a statement has no FROM yet (for example "SELECT o" typed before
                        // the FROM clause), its aliases can only be found in text after the caret.
                        // In that case the whole statement at the caret is parsed from the full
                        // buffer.
                        var references = SqlTableReferenceParser.Parse(
                            AliasReferencesNeedFullStatement(aliasCompletionContext.StatementText)
                                ? fullCurrentStatement
                                : aliasCompletionContext.StatementText);

                        // Aliases are matched on prefix, ignoring case, and grouped so each alias
                        // appears once; the last reference carrying that alias supplies the detail
                        // text. Example: prefix 'o' with references Orders o and Customers c
                        // yields a single item 'o' whose detail is the full name of the Orders
                        // reference. When no alias matches, the chain continues to the column
                        // branches.
                        var aliasSuggestions = references
                            .Where(x => !string.IsNullOrWhiteSpace(x.Alias) &&
                                        x.Alias.StartsWith(aliasCompletionContext.Prefix, StringComparison.OrdinalIgnoreCase))
                            .GroupBy(x => x.Alias, StringComparer.OrdinalIgnoreCase)
                            .Select(x =>
                            {
                                var reference = x.Last();
                                return new SqlCompletionItem
                                {
                                    ItemType = SqlCompletionItemType.Alias,
                                    ObjectName = reference.Alias,
                                    DetailText = reference.FullName
                                };
                            })
                            .ToList();

                        if (aliasSuggestions.Count > 0)
                        {
                            _popup.Show(aliasSuggestions);
                            return;
                        }
                    }

                    if (insertColumnContext != null)
                    {
                        // A true result also covers a stale request or a closed view, so the chain
                        // stops here without showing anything.
                        var handled = await TryShowInsertColumnCompletionAsync(
                            insertColumnContext,
                            requestVersion);

                        if (handled)
                        {
                            return;
                        }
                    }

                    // Unlike the other statement parsers, this one is also given the full
                    // statement at the caret, not only the text before it.
                    var updateAliasColumnContext = SqlUpdateAliasColumnCompletionContextParser.Parse(currentStatementText, fullCurrentStatement);
                    if (updateAliasColumnContext != null)
                    {
                        var handled = await TryShowUpdateAliasColumnCompletionAsync(
                            updateAliasColumnContext,
                            requestVersion);

                        if (handled)
                        {
                            return;
                        }
                    }

                    if (updateContext != null)
                    {
                        // Returns false when there is no connection or no column matches, which
                        // lets the update SET checks below run.
                        var handled = await TryShowUpdateColumnCompletionAsync(updateContext, requestVersion);
                        if (handled)
                        {
                            return;
                        }
                    }

                    // A SET context whose Qualifier differs from its Target, compared ignoring
                    // case, ends completion here. Example: Target 'o' with Qualifier 'c' closes
                    // the popup, and no later branch runs.
                    if (updateSetContext != null &&
                        updateSetContext.HasQualifier &&
                        !string.Equals(updateSetContext.Target, updateSetContext.Qualifier, StringComparison.OrdinalIgnoreCase))
                    {
                        _popup.Close();
                        return;
                    }

                    // Without a qualifier, the columns of the UPDATE target are offered. The
                    // lookup resolves Target as an alias within the full statement.
                    if (updateSetContext != null &&
                        !updateSetContext.HasQualifier)
                    {
                        var handled = await TryShowUpdateTargetColumnCompletionAsync(
                            updateSetContext,
                            fullCurrentStatement,
                            requestVersion);

                        if (handled)
                        {
                            return;
                        }
                    }

                    // Any SET context not handled above closes the popup and stops the chain.
                    // Column, procedure, function and table completion therefore never run inside
                    // one.
                    if (updateSetContext != null)
                    {
                        _popup.Close();
                        return;
                    }

                    // Covers a qualifier followed by a dot. The lookup resolves the qualifier
                    // against table references in the whole buffer, not only the current
                    // statement.
                    var columnContext = SqlColumnCompletionContextParser.Parse(textBeforeCaret);
                    if (columnContext != null)
                    {
                        var handled = await TryShowColumnCompletionAsync(
                            snapshot,
                            columnContext,
                            requestVersion);

                        if (handled)
                        {
                            return;
                        }
                    }

                    var unqualifiedColumnContext = SqlUnqualifiedColumnCompletionContextParser.Parse(currentStatementText);
                    // Unqualified column completion runs only when no table-name context was
                    // found, so positions where a table is expected keep their table suggestions.
                    if (tableContext == null && unqualifiedColumnContext != null)
                    {
                        var handled = await TryShowUnqualifiedColumnCompletionAsync(
                            fullCurrentStatement,
                            unqualifiedColumnContext,
                            requestVersion);

                        if (handled)
                        {
                            return;
                        }
                    }

                    // A procedure context always ends the chain, whether or not suggestions were
                    // found. TryShowProcedureCompletionAsync closes the popup itself when there is
                    // no connection or no match.
                    var procedureContext = SqlProcedureCompletionContextParser.Parse(textBeforeCaret);
                    if (procedureContext != null)
                    {
                        await TryShowProcedureCompletionAsync(procedureContext, requestVersion);
                        return;
                    }

                    var functionContext = SqlFunctionCompletionContextParser.Parse(textBeforeCaret);
                    // A function context ends the chain only where no table-name context exists.
                    if (functionContext != null &&
                        tableContext == null)
                    {
                        await TryShowFunctionCompletionAsync(functionContext, requestVersion);
                        return;
                    }

                    // Everything below needs metadata from a live connection. Without one, the
                    // popup closes and the loop moves on to the next change, if any.
                    var connectionInfo = SsmsConnectionService.GetActiveConnection();

                    if (connectionInfo == null)
                    {
                        _popup.Close();
                        continue;
                    }

                    if (joinConditionContext != null)
                    {
                        // Join conditions are gathered for each left table against the single
                        // right table, from three sources in order: foreign keys, join history and
                        // matching columns. A condition text already in the list, compared
                        // ignoring case, is not added again, so when two sources produce the same
                        // text the earlier source's item is the one kept.
                        var joinSuggestions = new List<SqlCompletionItem>();
                        var historyRelations = SqlJoinHistoryCache.GetRelations(connectionInfo);

                        var joinColumns =
                            await SqlJoinMetadataCache.GetColumnsAsync(connectionInfo);

                        foreach (var leftTable in joinConditionContext.LeftTables)
                        {
                            var currentContext = new SqlJoinConditionContext
                            {
                                LeftTable = leftTable,
                                RightTable = joinConditionContext.RightTable
                            };

                            var foreignKeys =
                                await SqlForeignKeyMetadataCache.GetForeignKeysAsync(
                                    connectionInfo,
                                    leftTable.SchemaName,
                                    leftTable.ObjectName);

                            var foreignKeySuggestions =
                                CreateForeignKeyJoinSuggestions(currentContext, foreignKeys);

                            foreach (var suggestion in foreignKeySuggestions)
                            {
                                if (!joinSuggestions.Any(x =>
                                    string.Equals(x.ColumnName,
                                        suggestion.ColumnName,
                                        StringComparison.OrdinalIgnoreCase)))
                                {
                                    joinSuggestions.Add(suggestion);
                                }
                            }

                            var historySuggestions =
                                CreateHistoryJoinSuggestions(currentContext, historyRelations);

                            foreach (var suggestion in historySuggestions)
                            {
                                if (!joinSuggestions.Any(x =>
                                    string.Equals(x.ColumnName,
                                        suggestion.ColumnName,
                                        StringComparison.OrdinalIgnoreCase)))
                                {
                                    joinSuggestions.Add(suggestion);
                                }
                            }

                            var columnMatches =
                                CreateColumnMatchJoinSuggestions(currentContext, joinColumns);

                            foreach (var suggestion in columnMatches)
                            {
                                if (!joinSuggestions.Any(x =>
                                    string.Equals(x.ColumnName,
                                        suggestion.ColumnName,
                                        StringComparison.OrdinalIgnoreCase)))
                                {
                                    joinSuggestions.Add(suggestion);
                                }
                            }
                        }

                        // Ranks by the DetailText that the Create…JoinSuggestions methods set:
                        // 'Foreign Key' is 0, any 'History…' is 1, 'PK / Unique Match' is 2 and
                        // 'Column Match' is 3. Within the history group, a higher UsageCount comes
                        // first; the other groups keep their gathered order because OrderBy is
                        // stable. Changing one of those DetailText strings changes this ranking.
                        joinSuggestions = joinSuggestions
                            .OrderBy(x =>
                                x.DetailText == "Foreign Key" ? 0 :
                                x.DetailText != null &&
                                x.DetailText.StartsWith("History", StringComparison.OrdinalIgnoreCase) ? 1 :
                                x.DetailText == "PK / Unique Match" ? 2 :
                                x.DetailText == "Column Match" ? 3 :
                                4)
                                .ThenByDescending(x =>
                                    x.DetailText != null &&
                                    x.DetailText.StartsWith("History", StringComparison.OrdinalIgnoreCase)
                                    ? x.UsageCount
                                    : 0)
                                .ToList();

                        // Checked after all the awaits above. If a newer request exists, this list
                        // is discarded.
                        if (requestVersion != _requestVersion)
                        {
                            return;
                        }

                        // When no join condition is found, the flow continues to table completion
                        // if a table context exists.
                        if (joinSuggestions.Count > 0)
                        {
                            _popup.Show(joinSuggestions);
                            return;
                        }
                    }

                    // Without a table context nothing else applies, so the popup closes.
                    if (tableContext == null)
                    {
                        _popup.Close();
                        continue;
                    }

                    // In a JOIN clause, the table results are re-ranked by their relation to
                    // tables already in the SELECT. GetJoinRelationScore gives the main order, and
                    // GetHistoryUsageCount breaks ties with the highest count first.
                    var suggestions = await SqlMetadataCache.SearchAsync(connectionInfo, tableContext);

                    if (tableContext.Clause
                        .IndexOf("JOIN", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Uses this class's own GetCurrentStatementText, which cuts at the last
                        // line beginning with SELECT, rather than SqlStatementScopeParser.
                        var selectStatementText =
                            GetCurrentStatementText(textBeforeCaret);

                        var references =
                            SqlTableReferenceParser.Parse(selectStatementText);

                        var foreignKeys =
                            new List<SqlForeignKeyMetadata>();

                        // The foreign keys of every referenced table are pooled, so a candidate
                        // ranks first when it is the source or the target of any of them.
                        foreach (var reference in references)
                        {
                            var tableForeignKeys =
                                await SqlForeignKeyMetadataCache.GetForeignKeysAsync(
                                    connectionInfo,
                                    reference.SchemaName,
                                    reference.ObjectName);

                            foreignKeys.AddRange(tableForeignKeys);
                        }

                        var joinColumns = await SqlJoinMetadataCache.GetColumnsAsync(connectionInfo);

                        var historyRelations =
                            SqlJoinHistoryCache.GetRelations(connectionInfo);

                        suggestions = suggestions
                            .OrderBy(x => GetJoinRelationScore(x, references, foreignKeys, historyRelations, joinColumns))
                            .ThenByDescending(x => GetHistoryUsageCount(x, references, historyRelations))
                            .ToList();
                    }

                    // The version and the view state are checked again after the awaits, before
                    // the popup is touched.
                    if (requestVersion != _requestVersion)
                    {
                        return;
                    }

                    if (_textView.IsClosed)
                    {
                        return;
                    }

                    if (suggestions.Count > 0)
                    {
                        _popup.Show(suggestions);
                    }
                    else
                    {
                        _popup.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing or from metadata lookups ends this request and is
                // passed to GardeRia.Error together with the handler's qualified name. The finally
                // block still clears _isTextChanging.
                GardeRia.Error(ex, "selreLor.Autocomplete.SqlCompletionController.OnTextBufferChanged");
            }
            finally
            {
                _isTextChanging = false;
            }
        }

        /// <summary>
        /// Returns true when a non-blank statement contains no whole-word FROM, matched ignoring
        /// case. Example: 'SELECT o' gives true, while 'SELECT o.Id FROM dbo.Orders o WHERE o'
        /// gives false. Blank text gives false, so the caller parses the context's own statement
        /// text.
        /// </summary>
        private static bool AliasReferencesNeedFullStatement(string statementText)
        {
            if (string.IsNullOrWhiteSpace(statementText))
            {
                return false;
            }

            return !Regex.IsMatch(statementText, @"(?i)\bFROM\b", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Runs after an alias commit. It reads the caret from the live view and, when the text
        /// before it parses as a qualified-column context, starts a fresh request for that table's
        /// columns. The version is raised only after a context is found.
        /// </summary>
        private async void ShowAliasColumnCompletion()
        {
            try
            {
                if (_textView.IsClosed)
                {
                    return;
                }

                var snapshot = _textView.TextSnapshot;
                var caretPosition = _textView.Caret.Position.BufferPosition.Position;

                if (caretPosition < 0 || caretPosition > snapshot.Length)
                {
                    return;
                }

                var textBeforeCaret = snapshot.GetText(0, caretPosition);
                var columnContext = SqlColumnCompletionContextParser.Parse(textBeforeCaret);
                if (columnContext == null)
                {
                    return;
                }

                int requestVersion = ++_requestVersion;
                await TryShowColumnCompletionAsync(snapshot, columnContext, requestVersion);
            }
            catch (Exception ex)
            {
                GardeRia.Error(ex, "selreLor.Autocomplete.SqlCompletionController.ShowAliasColumnCompletion");
            }
        }

        /// <summary>
        /// Replaces the typed prefix with the selected item. The span is recomputed from the text
        /// before the caret, using the parser that matches the item kind, and no edit happens
        /// unless that parser still recognises the context. Returns false without editing when the
        /// popup is closed, nothing is selected, the caret is out of range or the parser finds no
        /// context.
        /// </summary>
        public bool Commit()
        {
            if (!_popup.IsOpen)
            {
                return false;
            }

            // Raised before any early return, so a lookup still in flight cannot reopen the popup
            // over the committed text.
            _requestVersion++;

            var item = _popup.SelectedItem;

            if (item == null)
            {
                return false;
            }

            var snapshot = _textView.TextSnapshot;

            int caretPosition =
                _textView.Caret.Position.BufferPosition.Position;

            if (caretPosition < 0 || caretPosition > snapshot.Length)
            {
                return false;
            }

            var textBeforeCaret =
                snapshot.GetText(0, caretPosition);

            // replacementStart stays -1 unless a branch sets it, and the check after the branches
            // turns that into a false result. The boolean flags choose a follow-up popup or
            // expansion to run after the edit.
            int replacementStart = -1;
            int replacementLength = 0;
            string replacementText = string.Empty;
            bool showInsertColumnCompletion = false;
            bool showObjectCompletionAfterSchema = false;
            bool showProcedureCompletionAfterSchema = false;
            bool expandFunctionCallAfterCommit = false;

            if (item.IsJoinCondition)
            {
                var joinContext =
                    SqlJoinConditionContextParser.Parse(textBeforeCaret);

                if (joinContext == null)
                {
                    return false;
                }

                replacementStart = caretPosition;
                replacementLength = 0;

                // A join condition is inserted at the caret without replacing anything. A space is
                // prepended unless the text already ends with one. Example: after 'ON' the text
                // becomes 'ON o.CustomerId = c.Id'.
                replacementText =
                    textBeforeCaret.EndsWith(" ")
                        ? item.ColumnName
                        : " " + item.ColumnName;
            }
            else if (item.IsAlias)
            {
                var context =
                    SqlAliasCompletionContextParser.Parse(textBeforeCaret);

                if (context == null)
                {
                    return false;
                }

                string prefix = context.Prefix ?? string.Empty;
                replacementStart = caretPosition - prefix.Length;
                replacementLength = prefix.Length;
                // The alias prefix is replaced by the alias plus a dot, and
                // ShowAliasColumnCompletion then opens that alias's columns.
                replacementText = item.ObjectName + ".";
            }
            else if (item.IsColumn)
            {
                if (item.IsInsertColumn)
                {
                    var context = SqlInsertColumnCompletionContextParser.Parse(
                        SqlStatementScopeParser.GetCurrentStatementText(textBeforeCaret));
                    if (context == null)
                    {
                        return false;
                    }

                    string prefix = context.Prefix ?? string.Empty;
                    replacementStart = caretPosition - prefix.Length;
                    replacementLength = prefix.Length;
                    // Every insert column except the last is followed by ', ' and reopens the
                    // insert-column popup, so a column list can be filled by repeated commits. The
                    // last remaining column is inserted without a separator, and the chain ends
                    // there.
                    replacementText = item.IsLastInsertColumn
                        ? item.ColumnName
                        : item.ColumnName + ", ";
                    showInsertColumnCompletion = !item.IsLastInsertColumn;
                }
                else if (item.IsUpdateAliasColumn)
                {
                    var currentStatementText =
                        SqlStatementScopeParser.GetCurrentStatementText(textBeforeCaret);
                    // The prefix is taken from the trailing 'alias.prefix' in the statement. An
                    // unmatched prefix group yields an empty string, so after 'o.' nothing is
                    // replaced and the column name is inserted at the caret.
                    var match = Regex.Match(
                        currentStatementText,
                        @"(?<alias>[A-Za-z_][A-Za-z0-9_$#@]*)\.(?<prefix>[A-Za-z_][A-Za-z0-9_$#@]*)?$",
                        RegexOptions.CultureInvariant);

                    if (!match.Success)
                    {
                        return false;
                    }

                    string prefix = match.Groups["prefix"].Value;
                    replacementStart = caretPosition - prefix.Length;
                    replacementLength = prefix.Length;
                    replacementText = item.ColumnName;
                }
                else if (item.IsUnqualifiedColumn)
                {
                    // The span comes from the first parser that recognises the statement:
                    // unqualified column, then UPDATE, then a SET item without a qualifier.
                    var currentStatementText =
                        SqlStatementScopeParser.GetCurrentStatementText(textBeforeCaret);
                    var unqualifiedContext =
                        SqlUnqualifiedColumnCompletionContextParser.Parse(currentStatementText);

                    if (unqualifiedContext != null)
                    {
                        string prefix = unqualifiedContext.Prefix ?? string.Empty;
                        replacementStart = caretPosition - prefix.Length;
                        replacementLength = prefix.Length;
                    }
                    else
                    {
                        var updateContext =
                            SqlUpdateCompletionContextParser.Parse(currentStatementText);
                        if (updateContext != null)
                        {
                            string prefix = updateContext.Prefix ?? string.Empty;
                            replacementStart = caretPosition - prefix.Length;
                            replacementLength = prefix.Length;
                        }
                        else
                        {
                            var updateSetContext =
                                SqlUpdateSetContextParser.Parse(currentStatementText);

                            if (updateSetContext == null || updateSetContext.HasQualifier)
                            {
                                return false;
                            }

                            string prefix = updateSetContext.Prefix ?? string.Empty;
                            replacementStart = caretPosition - prefix.Length;
                            replacementLength = prefix.Length;
                            // For a SET item the target is written in front of the column.
                            // Example: Target 'o' and column 'Status' insert 'o.Status'.
                            replacementText = updateSetContext.Target + "." + item.ColumnName;
                        }
                    }

                    // In the first two cases the text comes from the item: DisplayText when set,
                    // otherwise ColumnName. Items from TryShowUnqualifiedColumnCompletionAsync
                    // carry a qualified DisplayText such as 'o.OrderId', while items from the
                    // UPDATE lookups carry the bare column name.
                    if (string.IsNullOrWhiteSpace(replacementText))
                    {
                        replacementText = string.IsNullOrWhiteSpace(item.DisplayText)
                            ? item.ColumnName
                            : item.DisplayText;
                    }
                }
                else
                {
                    var context =
                        SqlColumnCompletionContextParser.Parse(textBeforeCaret);

                    if (context == null)
                    {
                        return false;
                    }

                    string prefix = context.Prefix ?? string.Empty;
                    replacementStart = caretPosition - prefix.Length;
                    replacementLength = prefix.Length;
                    replacementText = item.ColumnName;
                }
            }
            else if (item.IsProcedure)
            {
                var context =
                    SqlProcedureCompletionContextParser.Parse(textBeforeCaret);

                if (context == null)
                {
                    return false;
                }

                string prefix = context.Prefix ?? string.Empty;
                replacementStart = caretPosition - prefix.Length;
                replacementLength = prefix.Length;
                // The schema is written only when none was typed. Example: prefix 'Get' with no
                // schema becomes 'dbo.GetOrders', while after 'dbo.Get' only 'GetOrders' replaces
                // 'Get'.
                if (string.IsNullOrWhiteSpace(context.Schema))
                {
                    replacementText = item.SchemaName + "." + item.ObjectName;
                }
                else
                {
                    replacementText = item.ObjectName;
                }
            }
            else if (item.IsFunction)
            {
                var context =
                    SqlFunctionCompletionContextParser.Parse(textBeforeCaret);

                if (context == null)
                {
                    return false;
                }

                string prefix = context.Prefix ?? string.Empty;
                replacementStart = caretPosition - prefix.Length;
                replacementLength = prefix.Length;
                // Only the object name replaces the prefix. ExpandCommittedFunction then replaces
                // the schema-qualified name at the caret with a full call.
                replacementText = item.ObjectName;
                expandFunctionCallAfterCommit = true;
            }
            else if (item.IsSchema)
            {
                var functionContext =
                    SqlFunctionCompletionContextParser.Parse(textBeforeCaret);

                // A schema item is committed as 'schema.' in one of three contexts. The flag set
                // here decides which list opens afterwards: functions, procedures, or the objects
                // found by ShowSchemaObjects.
                if (functionContext != null && functionContext.IsSchemaSearch)
                {
                    // In a schema search the whole typed schema is replaced, not just a prefix.
                    // Example: after 'db', the span covers 'db' and becomes 'dbo.'.
                    replacementStart = caretPosition - functionContext.Schema.Length;
                    replacementLength = functionContext.Schema.Length;
                    replacementText = item.SchemaName + ".";
                    showObjectCompletionAfterSchema = true;
                }
                else
                {
                    var procedureContext =
                        SqlProcedureCompletionContextParser.Parse(textBeforeCaret);

                    if (procedureContext != null)
                    {
                        showProcedureCompletionAfterSchema = true;

                        string prefix = procedureContext.Prefix ?? string.Empty;
                        replacementStart = caretPosition - prefix.Length;
                        replacementLength = prefix.Length;
                        replacementText = item.SchemaName + ".";
                    }
                    else
                    {
                        var context =
                            SqlCompletionContextParser.Parse(textBeforeCaret);

                        if (context == null)
                        {
                            return false;
                        }

                        string prefix = context.Prefix ?? string.Empty;
                        replacementStart = caretPosition - prefix.Length;
                        replacementLength = prefix.Length;
                        replacementText = item.SchemaName + ".";
                    }
                }
            }
            else
            {
                var context =
                    SqlCompletionContextParser.Parse(textBeforeCaret);

                if (context == null)
                {
                    return false;
                }

                string prefix = context.Prefix ?? string.Empty;
                replacementStart = caretPosition - prefix.Length;
                replacementLength = prefix.Length;
                // Same rule as for procedures: the schema is written only when the context has
                // none.
                if (string.IsNullOrWhiteSpace(context.Schema))
                {
                    replacementText = item.SchemaName + "." + item.ObjectName;
                }
                else
                {
                    replacementText = item.ObjectName;
                }
            }

            // Rejects a start that no branch set, and also any computed start below zero.
            if (replacementStart < 0)
            {
                return false;
            }

            // Widened only after the span is final, so every item kind gets the same bracket
            // handling.
            IncludeTypedBrackets(textBeforeCaret, ref replacementStart, ref replacementLength);

            // The popup is closed before the edit. Follow-up popups open only after the edit has
            // been applied.
            _popup.Close();

            try
            {
                // Change events raised while Apply runs see this flag and are ignored. The finally
                // block clears it even if Apply throws.
                _isCommitting = true;

                using (ITextEdit edit =
                    _textView.TextBuffer.CreateEdit())
                {
                    edit.Replace(
                        replacementStart,
                        replacementLength,
                        replacementText);

                    edit.Apply();
                }
            }
            finally
            {
                _isCommitting = false;
            }

            // Follow-ups run after the flag is cleared and read the caret as moved by the edit, so
            // each one starts a normal request of its own.
            if (showInsertColumnCompletion)
            {
                ShowInsertColumnCompletion();
            }

            if (item.IsSchema)
            {
                if (showProcedureCompletionAfterSchema)
                {
                    ShowSchemaProcedures(item.SchemaName);
                }
                else if (showObjectCompletionAfterSchema)
                {
                    ShowSchemaFunctions(item.SchemaName);
                }
                else
                {
                    ShowSchemaObjects(item.SchemaName);
                }
            }

            if (item.IsAlias)
            {
                ShowAliasColumnCompletion();
            }

            if (expandFunctionCallAfterCommit)
            {
                ExpandCommittedFunction(item);
            }

            return true;
        }

        /// <summary>
        /// The parsers strip brackets from the prefix, so a span that ends at the caret is widened
        /// to the whole typed name: "[Ord" or "[Ord]", not "Ord" alone.
        /// </summary>
        private static void IncludeTypedBrackets(string textBeforeCaret, ref int replacementStart, ref int replacementLength)
        {
            // Only spans that end exactly at the caret are widened. Example: 'SELECT * FROM [Ord'
            // with prefix 'Ord' gives start 15 and length 3; with no closing bracket, '[' is
            // looked for at 14, found, and the span becomes start 14, length 4. For 'SELECT * FROM
            // [Ord]' the start is 16 and closing is 1; '[' is again found at 14, and the span
            // becomes start 14, length 5.
            if (replacementStart + replacementLength != textBeforeCaret.Length)
            {
                return;
            }

            // A trailing ']' is counted only when the span is non-empty.
            int closing = replacementLength > 0 && textBeforeCaret.EndsWith("]") ? 1 : 0;
            int opening = replacementStart - 1 - closing;

            if (opening >= 0 && textBeforeCaret[opening] == '[')
            {
                replacementStart = opening;
                replacementLength += 1 + closing;
            }
        }

        /// <summary>
        /// Maps the item's kind flags to an upper-case label. The flags are checked in a fixed
        /// order, so the first true flag wins; an item with none of them gets an empty string.
        /// </summary>
        private static string GetItemTypeText(SqlCompletionItem item)
        {
            if (item.IsSchema)
            {
                return "SCHEMA";
            }

            if (item.IsTable)
            {
                return "TABLE";
            }

            if (item.IsView)
            {
                return "VIEW";
            }

            if (item.IsColumn)
            {
                return "COLUMN";
            }

            if (item.IsProcedure)
            {
                return "PROCEDURE";
            }

            if (item.IsFunction)
            {
                return "FUNCTION";
            }

            return string.Empty;
        }

        /// <summary>
        /// Replaces carriage returns, line feeds and tabs with backslash escapes so the text stays
        /// on one line. Null or empty input gives an empty string. Example: a tab between 'a' and
        /// 'b' becomes a, backslash, t, b.
        /// </summary>
        private static string EscapeText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return text
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }

        /// <summary>
        /// Disposes when the view closes, so the view's events no longer reach this controller.
        /// </summary>
        private void OnTextViewClosed(object sender, EventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Closes the popup, detaches the buffer, caret and view-closed handlers, and detaches the
        /// popup's DefinitionRequested and CommitRequested handlers.
        /// </summary>
        public void Dispose()
        {
            _popup.Close();

            _textView.TextBuffer.Changed -= OnTextBufferChanged;
            _textView.Caret.PositionChanged -= OnCaretPositionChanged;
            _textView.Closed -= OnTextViewClosed;

            _popup.DefinitionRequested -= OnPopupDefinitionRequested;
            _popup.CommitRequested -= OnPopupCommitRequested;
        }

        public bool IsOpen => _popup.IsOpen;

        /// <summary>
        /// Navigation returns false when the popup is closed, telling the caller that nothing was
        /// done.
        /// </summary>
        public bool MoveUp()
        {
            if (!_popup.IsOpen)
            {
                return false;
            }

            _popup.MoveUp();
            return true;
        }

        public bool MoveDown()
        {
            if (!_popup.IsOpen)
            {
                return false;
            }

            _popup.MoveDown();
            return true;
        }

        /// <summary>
        /// Besides closing the popup, raises the version so lookups still running cannot reopen it
        /// after a cancel.
        /// </summary>
        public bool Cancel()
        {
            if (!_popup.IsOpen)
            {
                return false;
            }

            _requestVersion++;
            _popup.Close();
            return true;
        }

        /// <summary>
        /// A commit raised by the popup goes through the same Commit path as the handler interface,
        /// and the result is ignored.
        /// </summary>
        private void OnPopupCommitRequested(object sender, EventArgs e)
        {
            Commit();
        }

        /// <summary>
        /// Opens the objects of a schema right after 'schema.' is committed. It builds a
        /// FROM-clause context with an empty prefix and the search text 'schema.'. With no
        /// connection or no results, the popup is left as it is.
        /// </summary>
        private async void ShowSchemaObjects(string schemaName)
        {
            try
            {
                var connectionInfo = SsmsConnectionService.GetActiveConnection();

                if (connectionInfo == null)
                {
                    return;
                }

                var context = new SqlCompletionContext
                {
                    Clause = "FROM",
                    Schema = schemaName,
                    Prefix = string.Empty,
                    SearchText = schemaName + "."
                };

                var suggestions =
                    await SqlMetadataCache.SearchAsync(connectionInfo, context);

                if (suggestions.Count > 0)
                {
                    _popup.Show(suggestions);
                }
            }
            catch (Exception ex)
            {
                GardeRia.Error(ex, "selreLor.Autocomplete.SqlCompletionController.ShowSchemaObjects");
            }
        }

        /// <summary>
        /// Same flow as ShowSchemaObjects, but searches the procedures of the committed schema.
        /// </summary>
        private async void ShowSchemaProcedures(string schemaName)
        {
            try
            {
                var connectionInfo = SsmsConnectionService.GetActiveConnection();

                if (connectionInfo == null)
                {
                    return;
                }

                var context = new SqlProcedureCompletionContext
                {
                    Schema = schemaName,
                    Prefix = string.Empty,
                    SearchText = schemaName + "."
                };

                var suggestions =
                    await SqlMetadataCache.SearchProceduresAsync(connectionInfo, context);

                if (suggestions.Count > 0)
                {
                    _popup.Show(suggestions);
                }
            }
            catch (Exception ex)
            {
                GardeRia.Error(ex, "selreLor.Autocomplete.SqlCompletionController.ShowSchemaProcedures");
            }
        }

        /// <summary>
        /// Same flow for functions. IsSchemaSearch is false here, whereas the context that led to
        /// this commit had it set to true.
        /// </summary>
        private async void ShowSchemaFunctions(string schemaName)
        {
            try
            {
                var connectionInfo = SsmsConnectionService.GetActiveConnection();

                if (connectionInfo == null)
                {
                    return;
                }

                var context = new SqlFunctionCompletionContext
                {
                    Schema = schemaName,
                    Prefix = string.Empty,
                    SearchText = schemaName + ".",
                    IsSchemaSearch = false
                };

                var suggestions =
                    await SqlMetadataCache.SearchFunctionsAsync(connectionInfo, context);

                if (suggestions.Count > 0)
                {
                    _popup.Show(suggestions);
                }
            }
            catch (Exception ex)
            {
                GardeRia.Error(ex, "selreLor.Autocomplete.SqlCompletionController.ShowSchemaFunctions");
            }
        }

        /// <summary>
        /// Re-parses the insert context at the live caret after an insert column was committed with
        /// ', ', then starts a new request for the columns still unused. Any exception simply
        /// closes the popup.
        /// </summary>
        private async void ShowInsertColumnCompletion()
        {
            try
            {
                if (_textView.IsClosed)
                {
                    return;
                }

                var snapshot = _textView.TextSnapshot;
                var caretPosition = _textView.Caret.Position.BufferPosition.Position;
                if (caretPosition < 0 || caretPosition > snapshot.Length)
                {
                    return;
                }

                var textBeforeCaret = snapshot.GetText(0, caretPosition);
                var currentStatementText = SqlStatementScopeParser.GetCurrentStatementText(textBeforeCaret);
                var context = SqlInsertColumnCompletionContextParser.Parse(currentStatementText);
                if (context == null)
                {
                    return;
                }

                int requestVersion = ++_requestVersion;
                await TryShowInsertColumnCompletionAsync(context, requestVersion);
            }
            catch
            {
                _popup.Close();
            }
        }

        /// <summary>
        /// Any caret move that is not part of typing or a commit closes the popup and invalidates
        /// pending lookups.
        /// </summary>
        private void OnCaretPositionChanged(
            object sender,
            Microsoft.VisualStudio.Text.Editor.CaretPositionChangedEventArgs e)
        {
            if (!_popup.IsOpen)
            {
                return;
            }

            if (_isCommitting || _isTextChanging)
            {
                return;
            }

            _requestVersion++;
            _popup.Close();
        }

        /// <summary>
        /// Resolves the qualifier against table references in the whole buffer, then loads columns,
        /// keys and foreign keys in sequence, checking the version after each await. It shows the
        /// columns whose names start with the prefix, marked with identity, primary-key and
        /// foreign-key flags. Returns false only when no reference or connection is found, which
        /// lets the caller try other contexts.
        /// </summary>
        private async Task<bool> TryShowColumnCompletionAsync(
    Microsoft.VisualStudio.Text.ITextSnapshot snapshot,
    SqlColumnCompletionContext context,
    int requestVersion)
        {
            var references =
                SqlTableReferenceParser.Parse(snapshot.GetText());

            // A reference with an alias matches on the alias, one without an alias matches on its
            // object name, both ignoring case, and the first match wins. Example: with 'FROM
            // dbo.Orders o', qualifier 'o' matches but 'Orders' does not.
            var tableReference = references.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.Alias)
                    ? string.Equals(x.Alias, context.Alias, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(x.ObjectName, context.Alias, StringComparison.OrdinalIgnoreCase));

            if (tableReference == null)
            {
                return false;
            }

            var connectionInfo =
                SsmsConnectionService.GetActiveConnection();

            if (connectionInfo == null)
            {
                return false;
            }

            var columns =
                await SqlColumnMetadataCache.GetColumnsAsync(
                    connectionInfo,
                    tableReference.SchemaName,
                    tableReference.ObjectName);

            // A stale request still returns true, so OnTextBufferChanged stops its chain without
            // showing anything.
            if (requestVersion != _requestVersion)
            {
                return true;
            }

            var keys =
                await SqlKeyMetadataCache.GetKeysAsync(
                    connectionInfo,
                    tableReference.SchemaName,
                    tableReference.ObjectName);

            if (requestVersion != _requestVersion)
            {
                return true;
            }

            var foreignKeys =
                await SqlForeignKeyMetadataCache.GetForeignKeysAsync(
                    connectionInfo,
                    tableReference.SchemaName,
                    tableReference.ObjectName);

            if (requestVersion != _requestVersion)
            {
                return true;
            }

            if (_textView.IsClosed)
            {
                return true;
            }

            // Primary-key membership comes only from keys flagged IsPrimaryKey; a column that
            // belongs only to a unique key is not marked.
            var primaryKeyColumns =
                new HashSet<string>(
                    keys
                        .Where(x => x.IsPrimaryKey)
                        .SelectMany(x => x.Columns),
                    StringComparer.OrdinalIgnoreCase);

            // Every column named in any foreign key of the table is marked, whatever table that
            // key references.
            var foreignKeyColumns =
                new HashSet<string>(
                    foreignKeys.SelectMany(x => x.Columns),
                    StringComparer.OrdinalIgnoreCase);

            var prefix = context.Prefix ?? string.Empty;
            var normalizedPrefix = NormalizeSearchText(prefix);

            // Names and prefix are both normalized, so matching ignores case. An exact match sorts
            // first, then table order by ColumnId. Example: prefix 'id' with columns OrderId (1),
            // Id (2) and IdLegacy (3) shows Id, then IdLegacy; OrderId is dropped because it does
            // not start with the prefix.
            var suggestions = columns
                .Where(x => NormalizeSearchText(x.ColumnName).StartsWith(
                    normalizedPrefix))
                .OrderBy(x => NormalizeSearchText(x.ColumnName) ==
                              normalizedPrefix ? 0 : 1)
                .ThenBy(x => x.ColumnId)
                .Select(x => new SqlCompletionItem
                {
                    SchemaName = x.SchemaName,
                    ObjectName = x.ObjectName,
                    ColumnName = x.ColumnName,
                    ItemType = SqlCompletionItemType.Column,
                    DetailText = SqlDefinitionBuilder.GetColumnDataType(x),
                    IsIdentity = x.IsIdentity,
                    IsPrimaryKey = primaryKeyColumns.Contains(x.ColumnName),
                    IsForeignKey = foreignKeyColumns.Contains(x.ColumnName)
                })
                .ToList();

            // When a reference is found but no column matches, the popup closes and the request
            // still counts as handled.
            if (suggestions.Count == 0)
            {
                _popup.Close();
                return true;
            }

            _popup.Show(suggestions);
            return true;
        }

        /// <summary>
        /// Searches procedures through SqlMetadataCache. With no connection or no results the popup
        /// closes; a stale version or a closed view leaves it untouched.
        /// </summary>
        private async Task TryShowProcedureCompletionAsync(
            SqlProcedureCompletionContext context,
            int requestVersion)
        {
            var connectionInfo = SsmsConnectionService.GetActiveConnection();

            if (connectionInfo == null)
            {
                _popup.Close();
                return;
            }

            var suggestions =
                await SqlMetadataCache.SearchProceduresAsync(connectionInfo, context);

            if (requestVersion != _requestVersion)
            {
                return;
            }

            if (_textView.IsClosed)
            {
                return;
            }

            if (suggestions.Count == 0)
            {
                _popup.Close();
                return;
            }

            _popup.Show(suggestions);
        }

        /// <summary>
        /// Like the procedure lookup, but wrapped in its own try/catch, and with no connection it
        /// returns without closing the popup.
        /// </summary>
        private async Task TryShowFunctionCompletionAsync(
            SqlFunctionCompletionContext context,
            int requestVersion)
        {
            try
            {
                var connectionInfo =
                    SsmsConnectionService.GetActiveConnection();

                if (connectionInfo == null)
                {
                    return;
                }

                var suggestions =
                    await SqlMetadataCache.SearchFunctionsAsync(connectionInfo, context);

                if (requestVersion != _requestVersion)
                {
                    return;
                }

                if (_textView.IsClosed)
                {
                    return;
                }

                if (suggestions.Count == 0)
                {
                    _popup.Close();
                    return;
                }

                _popup.Show(suggestions);
            }
            catch (Exception ex)
            {
                GardeRia.Error(ex, "selreLor.Autocomplete.SqlCompletionController.TryShowFunctionCompletionAsync");
            }
        }

        /// <summary>
        /// Resolves the context's alias only among references that have an alias, parsed from the
        /// statement text the context holds. Unlike the plain column lookup, an empty result
        /// returns false so the update and SET branches can still run. Matched items carry
        /// IsUpdateAliasColumn, so Commit replaces only the text after the dot.
        /// </summary>
        private async Task<bool> TryShowUpdateAliasColumnCompletionAsync(
            SqlUpdateAliasColumnCompletionContext context,
            int requestVersion)
        {
            var reference = SqlTableReferenceParser.Parse(context.StatementText)
                .FirstOrDefault(x =>
                    !string.IsNullOrWhiteSpace(x.Alias) &&
                    string.Equals(x.Alias, context.Alias, StringComparison.OrdinalIgnoreCase));

            if (reference == null)
            {
                return false;
            }

            var connectionInfo = SsmsConnectionService.GetActiveConnection();
            if (connectionInfo == null)
            {
                return false;
            }

            var columns = await SqlColumnMetadataCache.GetColumnsAsync(
                connectionInfo,
                reference.SchemaName,
                reference.ObjectName);

            if (requestVersion != _requestVersion)
            {
                return true;
            }

            if (_textView.IsClosed)
            {
                return true;
            }

            var prefix = context.Prefix ?? string.Empty;
            var normalizedPrefix = NormalizeSearchText(prefix);

            var suggestions = columns
                .Where(x => NormalizeSearchText(x.ColumnName).StartsWith(
                    normalizedPrefix))
                .OrderBy(x => NormalizeSearchText(x.ColumnName) ==
                              normalizedPrefix ? 0 : 1)
                .ThenBy(x => x.ColumnId)
                .Select(x => new SqlCompletionItem
                {
                    SchemaName = x.SchemaName,
                    ObjectName = x.ObjectName,
                    ColumnName = x.ColumnName,
                    ItemType = SqlCompletionItemType.Column,
                    DetailText = SqlDefinitionBuilder.GetColumnDataType(x),
                    IsUpdateAliasColumn = true
                })
                .ToList();

            if (suggestions.Count == 0)
            {
                return false;
            }

            _popup.Show(suggestions);
            return true;
        }

        /// <summary>
        /// Lists the columns of the object named by the UPDATE context, using the same prefix
        /// filter and ordering as the other column lookups. Items are flagged as unqualified
        /// columns with DisplayText set to the bare name, so Commit inserts the name alone.
        /// </summary>
        private async Task<bool> TryShowUpdateColumnCompletionAsync(
            SqlUpdateCompletionContext context,
            int requestVersion)
        {
            var connectionInfo = SsmsConnectionService.GetActiveConnection();
            if (connectionInfo == null)
            {
                return false;
            }

            var columns = await SqlColumnMetadataCache.GetColumnsAsync(
                connectionInfo,
                context.SchemaName,
                context.ObjectName);

            if (requestVersion != _requestVersion)
            {
                return true;
            }

            if (_textView.IsClosed)
            {
                return true;
            }

            var prefix = context.Prefix ?? string.Empty;
            var normalizedPrefix = NormalizeSearchText(prefix);

            var suggestions = columns
                .Where(x => NormalizeSearchText(x.ColumnName).StartsWith(
                    normalizedPrefix))
                .OrderBy(x => NormalizeSearchText(x.ColumnName) ==
                              normalizedPrefix ? 0 : 1)
                .ThenBy(x => x.ColumnId)
                .Select(x => new SqlCompletionItem
                {
                    SchemaName = x.SchemaName,
                    ObjectName = x.ObjectName,
                    ColumnName = x.ColumnName,
                    ItemType = SqlCompletionItemType.Column,
                    DetailText = SqlDefinitionBuilder.GetColumnDataType(x),
                    DisplayText = x.ColumnName,
                    IsUnqualifiedColumn = true
                })
                .ToList();

            if (suggestions.Count == 0)
            {
                return false;
            }

            _popup.Show(suggestions);
            return true;
        }

        /// <summary>
        /// Collects columns from every table in the statement whose names contain the prefix
        /// anywhere, ignoring case, and shows each with its qualifier. References are looked up one
        /// at a time, and a version check after each await stops early with true.
        /// </summary>
        private async Task<bool> TryShowUnqualifiedColumnCompletionAsync(
            string statementText,
            SqlUnqualifiedColumnCompletionContext context,
            int requestVersion)
        {
            var connectionInfo = SsmsConnectionService.GetActiveConnection();
            if (connectionInfo == null)
            {
                return false;
            }

            // The statement at the caret is cut from the full buffer, so table references after
            // the caret, such as a FROM following the select list, are included.
            var references = SqlTableReferenceParser.Parse(statementText);
            // Without references there is no source of columns; returning false lets the procedure
            // and function branches run.
            if (references == null || references.Count == 0)
            {
                return false;
            }

            var suggestions = new List<SqlCompletionItem>();

            foreach (var reference in references)
            {
                var columns = await SqlColumnMetadataCache.GetColumnsAsync(
                    connectionInfo,
                    reference.SchemaName,
                    reference.ObjectName);

                if (requestVersion != _requestVersion)
                {
                    return true;
                }

                foreach (var column in columns)
                {
                    if (string.IsNullOrWhiteSpace(column.ColumnName))
                    {
                        continue;
                    }

                    if (column.ColumnName.IndexOf(
                            context.Prefix,
                            StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    // The qualifier prefers AliasText, then Alias, and falls back to the object
                    // name for a reference with no alias. This is the same rule as
                    // GetTableQualifier.
                    var qualifier = string.IsNullOrWhiteSpace(reference.Alias)
                        ? reference.ObjectName
                        : !string.IsNullOrWhiteSpace(reference.AliasText)
                            ? reference.AliasText
                            : reference.Alias;

                    // DisplayText holds 'qualifier.column', which Commit inserts in place of the
                    // typed prefix. Example: alias o and column CustomerId give 'o.CustomerId',
                    // with detail 'o - dbo.Orders'.
                    suggestions.Add(new SqlCompletionItem
                    {
                        ItemType = SqlCompletionItemType.Column,
                        SchemaName = reference.SchemaName,
                        ObjectName = reference.ObjectName,
                        ColumnName = column.ColumnName,
                        DetailText = qualifier + " - " + reference.SchemaName + "." + reference.ObjectName,
                        DisplayText = qualifier + "." + column.ColumnName,
                        IsUnqualifiedColumn = true
                    });
                }
            }

            // Ranking is 0 for an exact name, 1 for a prefix match and 2 for a match elsewhere in
            // the name, then by column name. Example: prefix 'id' ranks Id, then IdLegacy, then
            // OrderId. A column present in two tables appears once for each table.
            suggestions = suggestions
                .OrderBy(x =>
                    string.Equals(x.ColumnName, context.Prefix, StringComparison.OrdinalIgnoreCase) ? 0 :
                    x.ColumnName.StartsWith(context.Prefix, StringComparison.OrdinalIgnoreCase) ? 1 :
                    2)
                .ThenBy(x => x.ColumnName)
                .ToList();

            if (requestVersion != _requestVersion)
            {
                return true;
            }

            if (_textView.IsClosed)
            {
                return true;
            }

            if (suggestions.Count == 0)
            {
                return false;
            }

            _popup.Show(suggestions);
            return true;
        }

        /// <summary>
        /// Handles a SET item with no qualifier. The target is looked up as an alias among
        /// references in the full statement, which includes text after the caret such as a FROM
        /// clause. Items carry the bare name in DisplayText; when Commit falls through to its SET
        /// branch, it writes 'target.column' instead.
        /// </summary>
        private async Task<bool> TryShowUpdateTargetColumnCompletionAsync(
            SqlUpdateSetContext context,
            string fullStatement,
            int requestVersion)
        {
            var reference = SqlTableReferenceParser.Parse(fullStatement)
                .FirstOrDefault(x =>
                    !string.IsNullOrWhiteSpace(x.Alias) &&
                    string.Equals(x.Alias, context.Target, StringComparison.OrdinalIgnoreCase));

            // A target that is not the alias of any reference returns false, and the caller then
            // closes the popup.
            if (reference == null)
            {
                return false;
            }

            var connectionInfo = SsmsConnectionService.GetActiveConnection();
            if (connectionInfo == null)
            {
                return false;
            }

            var columns = await SqlColumnMetadataCache.GetColumnsAsync(
                connectionInfo,
                reference.SchemaName,
                reference.ObjectName);

            if (requestVersion != _requestVersion)
            {
                return true;
            }

            if (_textView.IsClosed)
            {
                return true;
            }

            var prefix = context.Prefix ?? string.Empty;
            var normalizedPrefix = NormalizeSearchText(prefix);

            var suggestions = columns
                .Where(x => NormalizeSearchText(x.ColumnName).StartsWith(
                    normalizedPrefix))
                .OrderBy(x => NormalizeSearchText(x.ColumnName) ==
                              normalizedPrefix ? 0 : 1)
                .ThenBy(x => x.ColumnId)
                .Select(x => new SqlCompletionItem
                {
                    SchemaName = x.SchemaName,
                    ObjectName = x.ObjectName,
                    ColumnName = x.ColumnName,
                    ItemType = SqlCompletionItemType.Column,
                    DetailText = SqlDefinitionBuilder.GetColumnDataType(x),
                    IsUnqualifiedColumn = true,
                    DisplayText = x.ColumnName
                })
                .ToList();

            if (suggestions.Count == 0)
            {
                _popup.Close();
                return true;
            }

            _popup.Show(suggestions);
            return true;
        }

        /// <summary>
        /// Offers the target table's columns that are not yet in the INSERT column list, in
        /// ColumnId order. Returns false only when there is no connection; a stale request or an
        /// empty result counts as handled.
        /// </summary>
        private async Task<bool> TryShowInsertColumnCompletionAsync(
            SqlInsertColumnCompletionContext context,
            int requestVersion)
        {
            var connectionInfo = SsmsConnectionService.GetActiveConnection();
            if (connectionInfo == null)
            {
                return false;
            }

            var columns = await SqlColumnMetadataCache.GetColumnsAsync(
                connectionInfo,
                context.SchemaName,
                context.ObjectName);

            if (requestVersion != _requestVersion)
            {
                return true;
            }

            if (_textView.IsClosed)
            {
                return true;
            }

            var prefix = context.Prefix ?? string.Empty;
            var normalizedPrefix = NormalizeSearchText(prefix);

            // Used columns are removed, ignoring case, before the prefix filter is applied.
            var remainingColumns = columns
                .Where(x => !context.UsedColumns.Any(usedColumn =>
                    string.Equals(usedColumn, x.ColumnName, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(x => x.ColumnId)
                .ToList();

            // Computed from all remaining columns before the prefix filter, so it is true only
            // when exactly one column is left. Example: columns A, B and C with A and B used leave
            // C, which is committed without a trailing ', ' and does not reopen the popup.
            var isLastInsertColumn = remainingColumns.Count == 1;

            var suggestions = remainingColumns
                .Where(x => NormalizeSearchText(x.ColumnName).StartsWith(normalizedPrefix))
                .Select(x => new SqlCompletionItem
                {
                    SchemaName = x.SchemaName,
                    ObjectName = x.ObjectName,
                    ColumnName = x.ColumnName,
                    DisplayText = x.ColumnName,
                    ItemType = SqlCompletionItemType.Column,
                    DetailText = SqlDefinitionBuilder.GetColumnDataType(x),
                    IsInsertColumn = true,
                    IsLastInsertColumn = isLastInsertColumn
                })
                .ToList();

            if (suggestions.Count == 0)
            {
                _popup.Close();
                return true;
            }

            _popup.Show(suggestions);
            return true;
        }

        private static string NormalizeSearchText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value
                .Replace('\u0130', 'I')
                .Replace('\u0131', 'i')
                .ToUpperInvariant();
        }

        /// <summary>
        /// Fills the popup's definition pane for the selected item. Join conditions get a text
        /// preview at once; tables, views, columns, procedures and functions show a loading state
        /// and then load their text; any other kind gets nothing. Each async path checks that the
        /// view is open and that the same item instance is still selected, so a result for an item
        /// the user has moved past is dropped.
        /// </summary>
        private async void OnPopupDefinitionRequested(object sender, EventArgs e)
        {
            var item = _popup.SelectedItem;

            if (item == null)
            {
                return;
            }

            if (item.IsJoinCondition)
            {
                var preview =
                    item.ColumnName +
                    Environment.NewLine +
                    Environment.NewLine +
                    "Source: " +
                    item.DetailText;

                _popup.ShowDefinition(item, preview);
                return;
            }

            if (!item.IsTable &&
                !item.IsView &&
                !item.IsColumn &&
                !item.IsProcedure &&
                !item.IsFunction)
            {
                return;
            }

            _popup.ShowDefinitionLoading();

            try
            {
                var connectionInfo =
                    SsmsConnectionService.GetActiveConnection();

                if (connectionInfo == null)
                {
                    return;
                }

                if (item.IsColumn)
                {
                    await ShowColumnDefinitionAsync(connectionInfo, item);
                    return;
                }

                if (item.IsView)
                {
                    await ShowViewDefinitionAsync(connectionInfo, item);
                    return;
                }

                if (item.IsProcedure)
                {
                    await ShowProcedureDefinitionAsync(connectionInfo, item);
                    return;
                }

                if (item.IsFunction)
                {
                    await ShowFunctionDefinitionAsync(connectionInfo, item);
                    return;
                }

                // Only tables reach this point. Their definition is assembled from columns, keys,
                // foreign keys and indexes, loaded one after another.
                var columns =
                    await SqlColumnMetadataCache.GetColumnsAsync(
                        connectionInfo,
                        item.SchemaName,
                        item.ObjectName);

                var keys =
                    await SqlKeyMetadataCache.GetKeysAsync(
                        connectionInfo,
                        item.SchemaName,
                        item.ObjectName);

                var foreignKeys =
                    await SqlForeignKeyMetadataCache.GetForeignKeysAsync(
                        connectionInfo,
                        item.SchemaName,
                        item.ObjectName);

                var indexes =
                    await SqlIndexMetadataCache.GetIndexesAsync(
                        connectionInfo,
                        item.SchemaName,
                        item.ObjectName);

                if (_textView.IsClosed)
                {
                    return;
                }

                if (!object.ReferenceEquals(_popup.SelectedItem, item))
                {
                    return;
                }

                var definition =
                    SqlDefinitionBuilder.BuildTableDefinition(
                        item.SchemaName,
                        item.ObjectName,
                        columns,
                        keys,
                        foreignKeys,
                        indexes);

                _popup.ShowDefinition(item, definition);
            }
            catch (Exception ex)
            {
                GardeRia.Error(ex, "selreLor.Autocomplete.SqlCompletionController.OnPopupDefinitionRequested");
            }
        }

        /// <summary>
        /// Quick definition is gated by the ShowQuickDefinitionPreview setting and covers tables,
        /// views, procedures and functions, but not columns. Procedures and functions read
        /// SqlModuleDefinitionCache with a fallback message for blank text, views read
        /// SqlObjectDefinitionService, and tables build a definition from their metadata.
        /// </summary>
        private async void OnPopupQuickDefinitionRequested(object sender, EventArgs e)
        {
            if (!SettingsService.Current.ShowQuickDefinitionPreview)
            {
                return;
            }

            var item = _popup.SelectedItem;

            if (item == null)
            {
                return;
            }

            if (!item.IsTable &&
                !item.IsView &&
                !item.IsProcedure &&
                !item.IsFunction)
            {
                return;
            }

            _popup.ShowQuickDefinitionLoading(item);

            try
            {
                var connectionInfo = SsmsConnectionService.GetActiveConnection();
                if (connectionInfo == null)
                {
                    return;
                }

                string definitionText = null;

                if (item.IsProcedure || item.IsFunction)
                {
                    definitionText = await SqlModuleDefinitionCache.GetDefinitionAsync(
                        connectionInfo,
                        item.SchemaName,
                        item.ObjectName);

                    if (_textView.IsClosed)
                    {
                        return;
                    }

                    if (!object.ReferenceEquals(_popup.SelectedItem, item))
                    {
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(definitionText))
                    {
                        definitionText = "Definition could not be loaded.";
                    }

                    _popup.ShowQuickDefinition(item, definitionText);
                    return;
                }

                if (item.IsView)
                {
                    var viewDefinition = await SqlObjectDefinitionService.GetDefinitionAsync(
                        connectionInfo,
                        connectionInfo.DatabaseName,
                        item.SchemaName,
                        item.ObjectName);

                    if (_textView.IsClosed)
                    {
                        return;
                    }

                    if (!object.ReferenceEquals(_popup.SelectedItem, item))
                    {
                        return;
                    }

                    definitionText = viewDefinition?.Definition;
                }
                else
                {
                    var columns = await SqlColumnMetadataCache.GetColumnsAsync(connectionInfo, item.SchemaName, item.ObjectName);
                    var keys = await SqlKeyMetadataCache.GetKeysAsync(connectionInfo, item.SchemaName, item.ObjectName);
                    var foreignKeys = await SqlForeignKeyMetadataCache.GetForeignKeysAsync(connectionInfo, item.SchemaName, item.ObjectName);
                    var indexes = await SqlIndexMetadataCache.GetIndexesAsync(connectionInfo, item.SchemaName, item.ObjectName);

                    if (_textView.IsClosed)
                    {
                        return;
                    }

                    if (!object.ReferenceEquals(_popup.SelectedItem, item))
                    {
                        return;
                    }

                    definitionText = SqlDefinitionBuilder.BuildTableDefinition(
                        item.SchemaName,
                        item.ObjectName,
                        columns,
                        keys,
                        foreignKeys,
                        indexes);
                }

                _popup.ShowQuickDefinition(item, definitionText);
            }
            catch (Exception ex)
            {
                GardeRia.Error(ex, "selreLor.Autocomplete.SqlCompletionController.OnPopupQuickDefinitionRequested");
            }
        }

        /// <summary>
        /// Builds a column's details, then appends a line for each primary or unique key that
        /// contains the column and a block for each foreign key that contains it. The three
        /// metadata loads run in order, and the view and selection are checked again after each
        /// one. A column not found in the metadata shows nothing.
        /// </summary>
        private async Task ShowColumnDefinitionAsync(
            SsmsConnectionInfo connectionInfo,
            SqlCompletionItem item)
        {
            var columns =
                await SqlColumnMetadataCache.GetColumnsAsync(
                    connectionInfo,
                    item.SchemaName,
                    item.ObjectName);

            if (_textView.IsClosed)
            {
                return;
            }

            if (!object.ReferenceEquals(_popup.SelectedItem, item))
            {
                return;
            }

            var column =
                columns.FirstOrDefault(x =>
                    string.Equals(
                        x.ColumnName,
                        item.ColumnName,
                        StringComparison.OrdinalIgnoreCase));

            if (column == null)
            {
                return;
            }

            string definition =
                SqlDefinitionBuilder.BuildColumnDetails(column);

            var tableKeys =
                await SqlKeyMetadataCache.GetKeysAsync(
                    connectionInfo,
                    item.SchemaName,
                    item.ObjectName);

            if (_textView.IsClosed)
            {
                return;
            }

            if (!object.ReferenceEquals(_popup.SelectedItem, item))
            {
                return;
            }

            var columnKeys =
                tableKeys
                    .Where(x => x.Columns.Any(columnName =>
                        string.Equals(
                            columnName,
                            item.ColumnName,
                            StringComparison.OrdinalIgnoreCase)))
                    .ToList();

            if (columnKeys.Count > 0)
            {
                var builder = new StringBuilder(definition);

                builder.AppendLine();
                builder.AppendLine();

                // Example line: 'PRIMARY KEY CLUSTERED [PK_Orders]'. A key not flagged
                // IsPrimaryKey is written as UNIQUE, followed by its clustering.
                foreach (var key in columnKeys)
                {
                    if (key.IsPrimaryKey)
                    {
                        builder.Append("PRIMARY KEY ");
                        builder.Append(
                            key.IsClustered ? "CLUSTERED" : "NONCLUSTERED");
                    }
                    else
                    {
                        builder.Append("UNIQUE ");
                        builder.Append(
                            key.IsClustered ? "CLUSTERED" : "NONCLUSTERED");
                    }

                    builder.Append(" [" + key.ConstraintName + "]");
                    builder.AppendLine();
                }

                definition =
                    builder.ToString().TrimEnd();
            }

            var foreignKeys =
                await SqlForeignKeyMetadataCache.GetForeignKeysAsync(
                    connectionInfo,
                    item.SchemaName,
                    item.ObjectName);

            if (_textView.IsClosed)
            {
                return;
            }

            if (!object.ReferenceEquals(_popup.SelectedItem, item))
            {
                return;
            }

            var columnForeignKeys =
                foreignKeys
                    .Where(x => x.Columns.Any(columnName =>
                        string.Equals(
                            columnName,
                            item.ColumnName,
                            StringComparison.OrdinalIgnoreCase)))
                    .ToList();

            if (columnForeignKeys.Count > 0)
            {
                var builder =
                    new StringBuilder(definition);

                // Each foreign key adds a blank line, then 'FOREIGN KEY [name]' and 'REFERENCES
                // [schema].[table] (columns)', for example '[dbo].[Customers] ([Id])'. All
                // referenced columns of the key are listed, not only the one paired with this
                // column.
                foreach (var foreignKey in columnForeignKeys)
                {
                    builder.AppendLine();
                    builder.AppendLine();

                    builder.Append(
                        "FOREIGN KEY [" +
                        foreignKey.ForeignKeyName +
                        "]");
                    builder.AppendLine();
                    builder.Append(
                        "REFERENCES [" +
                        foreignKey.ReferencedSchemaName +
                        "].[" +
                        foreignKey.ReferencedObjectName +
                        "] (");

                    builder.Append(
                        string.Join(
                            ", ",
                            foreignKey.ReferencedColumns
                                .Select(x => "[" + x + "]")));

                    builder.Append(")");
                }

                definition =
                    builder.ToString().TrimEnd();
            }

            _popup.ShowDefinition(item, definition);
        }

        /// <summary>
        /// Views, procedures and functions share this lookup through SqlModuleDefinitionCache and
        /// show a fixed message when the text is blank.
        /// </summary>
        private async Task ShowViewDefinitionAsync(
            SsmsConnectionInfo connectionInfo,
            SqlCompletionItem item)
        {
            string definition =
                await SqlModuleDefinitionCache.GetDefinitionAsync(
                    connectionInfo,
                    item.SchemaName,
                    item.ObjectName);

            if (_textView.IsClosed)
            {
                return;
            }

            if (!object.ReferenceEquals(_popup.SelectedItem, item))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(definition))
            {
                definition =
                    "Definition could not be loaded.";
            }

            _popup.ShowDefinition(item, definition);
        }

        /// <summary>
        /// Same flow as ShowViewDefinitionAsync, for procedures.
        /// </summary>
        private async Task ShowProcedureDefinitionAsync(
            SsmsConnectionInfo connectionInfo,
            SqlCompletionItem item)
        {
            string definition =
                await SqlModuleDefinitionCache.GetDefinitionAsync(
                    connectionInfo,
                    item.SchemaName,
                    item.ObjectName);

            if (_textView.IsClosed)
            {
                return;
            }

            if (!object.ReferenceEquals(_popup.SelectedItem, item))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(definition))
            {
                definition =
                    "Definition could not be loaded.";
            }

            _popup.ShowDefinition(item, definition);
        }

        /// <summary>
        /// Same flow as ShowViewDefinitionAsync, for functions.
        /// </summary>
        private async Task ShowFunctionDefinitionAsync(
            SsmsConnectionInfo connectionInfo,
            SqlCompletionItem item)
        {
            string definition =
                await SqlModuleDefinitionCache.GetDefinitionAsync(
                    connectionInfo,
                    item.SchemaName,
                    item.ObjectName);

            if (_textView.IsClosed)
            {
                return;
            }

            if (!object.ReferenceEquals(_popup.SelectedItem, item))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(definition))
            {
                definition =
                    "Definition could not be loaded.";
            }

            _popup.ShowDefinition(item, definition);
        }

        /// <summary>
        /// Cuts the text before the caret at the last line that begins with SELECT, ignoring
        /// leading whitespace and case, then trims leading whitespace from the result. Example: a
        /// line 'SELECT 1' followed by a line 'SELECT * FROM a JOIN ' returns 'SELECT * FROM a JOIN
        /// '. A SELECT that does not start its line is not a cut point; with no such line the whole
        /// text comes back, and blank text gives an empty string.
        /// </summary>
        private static string GetCurrentStatementText(string textBeforeCaret)
        {
            if (string.IsNullOrWhiteSpace(textBeforeCaret))
            {
                return string.Empty;
            }

            var matches = Regex.Matches(
                textBeforeCaret,
                @"(?im)^\s*SELECT\b");

            if (matches.Count == 0)
            {
                return textBeforeCaret;
            }

            var match = matches[matches.Count - 1];
            return textBeforeCaret
                .Substring(match.Index)
                .TrimStart();
        }

        /// <summary>
        /// True when any history relation links any referenced table to the item's table, in either
        /// direction. A null argument or a schema item gives false.
        /// </summary>
        private static bool IsHistoryRelated(
            SqlCompletionItem item,
            List<SqlTableReference> references,
            List<SqlJoinHistoryRelation> historyRelations)
        {
            if (item == null || item.IsSchema || references == null
                || historyRelations == null)
            {
                return false;
            }

            foreach (var reference in references)
            {
                foreach (var relation in historyRelations)
                {
                    bool forward =
                        IsSameTable(
                            relation.LeftSchemaName,
                            relation.LeftObjectName,
                            reference.SchemaName,
                            reference.ObjectName)
                        &&
                        IsSameTable(
                            relation.RightSchemaName,
                            relation.RightObjectName,
                            item.SchemaName,
                            item.ObjectName);

                    bool reverse =
                        IsSameTable(
                            relation.RightSchemaName,
                            relation.RightObjectName,
                            reference.SchemaName,
                            reference.ObjectName)
                        &&
                        IsSameTable(
                            relation.LeftSchemaName,
                            relation.LeftObjectName,
                            item.SchemaName,
                            item.ObjectName);

                    if (forward || reverse)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when the item's table is either the source or the referenced table of any foreign
        /// key in the list. A null item or a schema item gives false.
        /// </summary>
        private static bool IsForeignKeyRelated(
            SqlCompletionItem item,
            List<SqlForeignKeyMetadata> foreignKeys)
        {
            if (item == null || item.IsSchema)
            {
                return false;
            }

            foreach (var foreignKey in foreignKeys)
            {
                bool sourceMatches =
                    string.Equals(
                        foreignKey.SchemaName,
                        item.SchemaName,
                        StringComparison.OrdinalIgnoreCase)
                    &&
                    string.Equals(
                        foreignKey.ObjectName,
                        item.ObjectName,
                        StringComparison.OrdinalIgnoreCase);

                bool referencedMatches =
                    string.Equals(
                        foreignKey.ReferencedSchemaName,
                        item.SchemaName,
                        StringComparison.OrdinalIgnoreCase)
                    &&
                    string.Equals(
                        foreignKey.ReferencedObjectName,
                        item.ObjectName,
                        StringComparison.OrdinalIgnoreCase);

                if (sourceMatches || referencedMatches)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Turns each foreign key between the left and right tables, in either direction, into one
        /// condition, pairing columns by position and joining the pairs with AND. Example: a key
        /// from Orders(CustomerId) to Customers(Id), with left Orders alias o and right Customers
        /// alias c, gives 'o.CustomerId = c.Id'; with the tables swapped it gives 'c.Id =
        /// o.CustomerId'. Null inputs give an empty list.
        /// </summary>
        private static List<string> GetForeignKeyJoinConditions(
            SqlJoinConditionContext context,
            List<SqlForeignKeyMetadata> foreignKeys)
        {
            var conditions = new List<string>();

            if (context == null || foreignKeys == null)
            {
                return conditions;
            }

            foreach (var foreignKey in foreignKeys)
            {
                bool forwardMatches =
                    IsSameTable(
                        foreignKey.SchemaName,
                        foreignKey.ObjectName,
                        context.LeftTable.SchemaName,
                        context.LeftTable.ObjectName)
                    &&
                    IsSameTable(
                        foreignKey.ReferencedSchemaName,
                        foreignKey.ReferencedObjectName,
                        context.RightTable.SchemaName,
                        context.RightTable.ObjectName);

                bool reverseMatches =
                    IsSameTable(
                        foreignKey.ReferencedSchemaName,
                        foreignKey.ReferencedObjectName,
                        context.LeftTable.SchemaName,
                        context.LeftTable.ObjectName)
                    &&
                    IsSameTable(
                        foreignKey.SchemaName,
                        foreignKey.ObjectName,
                        context.RightTable.SchemaName,
                        context.RightTable.ObjectName);

                if (!forwardMatches && !reverseMatches)
                {
                    continue;
                }

                // Pairing stops at the shorter column list, and a key with no pairs adds no
                // condition.
                int columnCount =
                    Math.Min(
                        foreignKey.Columns.Count,
                        foreignKey.ReferencedColumns.Count);

                var parts = new List<string>();

                for (int i = 0; i < columnCount; i++)
                {
                    string leftColumn;
                    string rightColumn;

                    if (forwardMatches)
                    {
                        leftColumn = foreignKey.Columns[i];
                        rightColumn = foreignKey.ReferencedColumns[i];
                    }
                    else
                    {
                        leftColumn = foreignKey.ReferencedColumns[i];
                        rightColumn = foreignKey.Columns[i];
                    }

                    parts.Add(
                        GetTableQualifier(context.LeftTable) +
                        "." +
                        leftColumn +
                        " = " +
                        GetTableQualifier(context.RightTable) +
                        "." +
                        rightColumn);
                }

                if (parts.Count > 0)
                {
                    conditions.Add(string.Join(" AND ", parts));
                }
            }

            return conditions;
        }

        /// <summary>
        /// Scores a candidate table for a JOIN, lower meaning earlier. A foreign-key link scores 0
        /// and a history link 1. A same-named, same-typed column that is a primary key or unique in
        /// the candidate scores 2; such a column of a join-friendly type scores 3. Otherwise, and
        /// for schemas, the score is 4. The scan returns at the first pair that scores, so column
        /// order decides between 2 and 3.
        /// </summary>
        private static int GetJoinRelationScore(
            SqlCompletionItem item,
            List<SqlTableReference> references,
            List<SqlForeignKeyMetadata> foreignKeys,
            List<SqlJoinHistoryRelation> historyRelations,
            List<SqlJoinColumnMetadata> joinColumns)
        {
            if (item == null || item.IsSchema)
            {
                return 4;
            }

            if (IsForeignKeyRelated(item, foreignKeys))
            {
                return 0;
            }

            if (IsHistoryRelated(item, references, historyRelations))
            {
                return 1;
            }

            var targetColumns = joinColumns
                .Where(x => string.Equals(x.SchemaName, item.SchemaName, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(x.ObjectName, item.ObjectName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // A candidate with no join-column metadata scores 3, ahead of tables whose columns
            // were checked and found no match.
            if (targetColumns.Count == 0)
            {
                return 3;
            }

            foreach (var reference in references)
            {
                if (string.Equals(reference.SchemaName, item.SchemaName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(reference.ObjectName, item.ObjectName, StringComparison.OrdinalIgnoreCase))
                {
                    // The candidate's own table is skipped, so a table never matches against its
                    // own columns.
                    continue;
                }

                var sourceColumns = joinColumns
                    .Where(x => string.Equals(x.SchemaName, reference.SchemaName, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(x.ObjectName, reference.ObjectName, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                foreach (var sourceColumn in sourceColumns)
                {
                    var matchingColumn = targetColumns.FirstOrDefault(x =>
                        string.Equals(x.ColumnName, sourceColumn.ColumnName, StringComparison.OrdinalIgnoreCase));

                    if (matchingColumn == null)
                    {
                        continue;
                    }

                    if (!string.Equals(sourceColumn.DataType, matchingColumn.DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (matchingColumn.IsPrimaryKey || matchingColumn.IsUnique)
                    {
                        return 2;
                    }

                    if (IsJoinCandidateDataType(matchingColumn.DataType))
                    {
                        return 3;
                    }
                }
            }

            return 4;
        }

        /// <summary>
        /// Lists the types treated as poor join keys: the character, text, date and time types, and
        /// bit. Any other type, including a spelling not listed, counts as a candidate, while blank
        /// gives false. Example: 'INT' lowers to 'int' and returns true; 'NVarChar' returns false.
        /// </summary>
        private static bool IsJoinCandidateDataType(string dataType)
        {
            if (string.IsNullOrWhiteSpace(dataType))
            {
                return false;
            }

            switch (dataType.ToLowerInvariant())
            {
                case "varchar":
                case "nvarchar":
                case "datetime":
                case "char":
                case "text":
                case "date":
                case "time":
                case "nchar":
                case "ntext":
                case "datetime2":
                case "smalldatetime":
                case "bit":
                    return false;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Chooses the text written before a column in a join condition: AliasText when the
        /// reference has an alias and AliasText is set, otherwise Alias, otherwise the object name.
        /// A null reference gives an empty string.
        /// </summary>
        private static string GetTableQualifier(SqlTableReference table)
        {
            if (table == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(table.Alias))
            {
                return !string.IsNullOrWhiteSpace(table.AliasText)
                    ? table.AliasText
                    : table.Alias;
            }

            return table.ObjectName;
        }

        /// <summary>
        /// Schema and object names are compared ignoring case, and two nulls compare equal under
        /// string.Equals.
        /// </summary>
        private static bool IsSameTable(
            string schema1,
            string object1,
            string schema2,
            string object2)
        {
            return string.Equals(schema1, schema2, StringComparison.OrdinalIgnoreCase)
                && string.Equals(object1, object2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sums the UsageCount of every history relation that links a referenced table to the
        /// candidate in either direction, once per matching reference. Example: relations
        /// Orders–Customers (5) and Invoices–Customers (3), with Orders and Invoices in the query,
        /// give Customers a total of 8. Used to order tables that share a relation score.
        /// </summary>
        private static int GetHistoryUsageCount(
            SqlCompletionItem item,
            List<SqlTableReference> references,
            List<SqlJoinHistoryRelation> historyRelations)
        {
            if (item == null || item.IsSchema || references == null
                || historyRelations == null)
            {
                return 0;
            }

            int usageCount = 0;

            foreach (var reference in references)
            {
                foreach (var relation in historyRelations)
                {
                    bool forward =
                        IsSameTable(
                            relation.LeftSchemaName,
                            relation.LeftObjectName,
                            reference.SchemaName,
                            reference.ObjectName)
                        &&
                        IsSameTable(
                            relation.RightSchemaName,
                            relation.RightObjectName,
                            item.SchemaName,
                            item.ObjectName);

                    bool reverse =
                        IsSameTable(
                            relation.RightSchemaName,
                            relation.RightObjectName,
                            reference.SchemaName,
                            reference.ObjectName)
                        &&
                        IsSameTable(
                            relation.LeftSchemaName,
                            relation.LeftObjectName,
                            item.SchemaName,
                            item.ObjectName);

                    if (forward || reverse)
                    {
                        usageCount += relation.UsageCount;
                    }
                }
            }

            return usageCount;
        }

        /// <summary>
        /// Wraps each foreign-key condition as a JoinCondition item with DetailText 'Foreign Key',
        /// which the ordering in OnTextBufferChanged ranks first.
        /// </summary>
        private static List<SqlCompletionItem> CreateForeignKeyJoinSuggestions(
            SqlJoinConditionContext context,
            List<SqlForeignKeyMetadata> foreignKeys)
        {
            var suggestions = new List<SqlCompletionItem>();

            foreach (var foreignKeyCondition in GetForeignKeyJoinConditions(
                context,
                foreignKeys))
            {
                suggestions.Add(new SqlCompletionItem
                {
                    ItemType = SqlCompletionItemType.JoinCondition,
                    ColumnName = foreignKeyCondition,
                    DetailText = "Foreign Key"
                });
            }

            return suggestions;
        }

        /// <summary>
        /// Builds one condition for each history relation between the two tables, oriented so the
        /// left table's column comes first. Items are sorted with the highest UsageCount first, and
        /// DetailText embeds the count, for example 'History (12)'.
        /// </summary>
        private static List<SqlCompletionItem> CreateHistoryJoinSuggestions(
            SqlJoinConditionContext context,
            List<SqlJoinHistoryRelation> historyRelations)
        {
            var suggestions = new List<SqlCompletionItem>();

            if (context == null || historyRelations == null)
            {
                return suggestions;
            }

            foreach (var relation in historyRelations)
            {
                bool forwardMatches =
                    IsSameTable(
                        relation.LeftSchemaName,
                        relation.LeftObjectName,
                        context.LeftTable.SchemaName,
                        context.LeftTable.ObjectName)
                    &&
                    IsSameTable(
                        relation.RightSchemaName,
                        relation.RightObjectName,
                        context.RightTable.SchemaName,
                        context.RightTable.ObjectName);

                bool reverseMatches =
                    IsSameTable(
                        relation.RightSchemaName,
                        relation.RightObjectName,
                        context.LeftTable.SchemaName,
                        context.LeftTable.ObjectName)
                    &&
                    IsSameTable(
                        relation.LeftSchemaName,
                        relation.LeftObjectName,
                        context.RightTable.SchemaName,
                        context.RightTable.ObjectName);

                if (!forwardMatches && !reverseMatches)
                {
                    continue;
                }

                string leftColumn;
                string rightColumn;

                if (forwardMatches)
                {
                    leftColumn = relation.LeftColumnName;
                    rightColumn = relation.RightColumnName;
                }
                else
                {
                    leftColumn = relation.RightColumnName;
                    rightColumn = relation.LeftColumnName;
                }

                suggestions.Add(new SqlCompletionItem
                {
                    ItemType = SqlCompletionItemType.JoinCondition,
                    ColumnName =
                        GetTableQualifier(context.LeftTable) +
                        "." +
                        leftColumn +
                        " = " +
                        GetTableQualifier(context.RightTable) +
                        "." +
                        rightColumn,
                    DetailText = "History (" + relation.UsageCount + ")",
                    UsageCount = relation.UsageCount
                });
            }

            return suggestions
                .OrderByDescending(x => x.UsageCount)
                .ToList();
        }

        /// <summary>
        /// Pairs each left-table column with the first right-table column of the same name and data
        /// type, ignoring case. A pair where either side is a primary key or unique becomes a 'PK /
        /// Unique Match'; any other pair is kept as a 'Column Match' only when its type passes
        /// IsJoinCandidateDataType. Example: CustomerId int in both tables, unique on neither,
        /// gives 'o.CustomerId = c.CustomerId', while a shared nvarchar Name column is dropped.
        /// </summary>
        private static List<SqlCompletionItem> CreateColumnMatchJoinSuggestions(
            SqlJoinConditionContext context,
            List<SqlJoinColumnMetadata> joinColumns)
        {
            var suggestions = new List<SqlCompletionItem>();

            if (context == null || joinColumns == null)
            {
                return suggestions;
            }

            var leftColumns = joinColumns
                .Where(x =>
                    IsSameTable(
                        x.SchemaName,
                        x.ObjectName,
                        context.LeftTable.SchemaName,
                        context.LeftTable.ObjectName))
                .ToList();

            var rightColumns = joinColumns
                .Where(x =>
                    IsSameTable(
                        x.SchemaName,
                        x.ObjectName,
                        context.RightTable.SchemaName,
                        context.RightTable.ObjectName))
                .ToList();

            foreach (var leftColumn in leftColumns)
            {
                var rightColumn = rightColumns.FirstOrDefault(x =>
                    string.Equals(
                        x.ColumnName,
                        leftColumn.ColumnName,
                        StringComparison.OrdinalIgnoreCase)
                    &&
                    string.Equals(
                        x.DataType,
                        leftColumn.DataType,
                        StringComparison.OrdinalIgnoreCase));

                if (rightColumn == null)
                {
                    continue;
                }

                bool preferred =
                    leftColumn.IsPrimaryKey ||
                    leftColumn.IsUnique ||
                    rightColumn.IsPrimaryKey ||
                    rightColumn.IsUnique;

                if (!preferred && !IsJoinCandidateDataType(leftColumn.DataType))
                {
                    continue;
                }

                suggestions.Add(new SqlCompletionItem
                {
                    ItemType = SqlCompletionItemType.JoinCondition,
                    ColumnName =
                        GetTableQualifier(context.LeftTable) +
                        "." +
                        leftColumn.ColumnName +
                        " = " +
                        GetTableQualifier(context.RightTable) +
                        "." +
                        rightColumn.ColumnName,
                    DetailText = preferred ? "PK / Unique Match" : "Column Match"
                });
            }

            // Preferred matches come first. OrderBy is stable, so the left table's column order is
            // kept within each group.
            return suggestions
                .OrderBy(x => x.DetailText == "PK / Unique Match" ? 0 : 1)
                .ToList();
        }

        /// <summary>
        /// Runs after a function is committed. It loads the function's definition, asks
        /// FunctionCallBuilder for call text for 'schema.name', and swaps that text in for the
        /// committed name at the caret. After the lookup it switches to the main thread through
        /// ThreadHelper's JoinableTaskFactory before reading the caret and editing the buffer.
        /// </summary>
        private async void ExpandCommittedFunction(SqlCompletionItem item)
        {
            try
            {
                if (_textView.IsClosed)
                {
                    return;
                }

                var connectionInfo = SsmsConnectionService.GetActiveConnection();
                if (connectionInfo == null)
                {
                    return;
                }

                var definition = await SqlObjectDefinitionService.GetDefinitionAsync(
                    connectionInfo,
                    connectionInfo.DatabaseName,
                    item.SchemaName,
                    item.ObjectName);

                if (definition == null)
                {
                    return;
                }

                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                // Checked again after the switch, because the view can close while the definition
                // loads.
                if (_textView.IsClosed)
                {
                    return;
                }

                var committedObjectName = item.SchemaName + "." + item.ObjectName;
                var replacementText = FunctionCallBuilder.Build(definition, committedObjectName);

                var snapshot = _textView.TextSnapshot;
                // The committed name is assumed to end at the caret, its schema as typed, with or
                // without brackets. When it is not there, nothing is replaced.
                var committed = Regex.Match(
                    snapshot.GetText(0, _textView.Caret.Position.BufferPosition.Position),
                    @"\[?" + Regex.Escape(item.SchemaName) + @"\]?\s*\.\s*" + Regex.Escape(item.ObjectName) + "$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                if (!committed.Success)
                {
                    return;
                }

                // The expansion edit is flagged like a commit, so OnTextBufferChanged ignores it
                // and no popup opens over the inserted call.
                _isCommitting = true;

                try
                {
                    using (var edit = _textView.TextBuffer.CreateEdit())
                    {
                        // The span comes from the regex match, so any brackets and any spaces
                        // around the dot that were typed are replaced too.
                        edit.Replace(committed.Index, committed.Length, replacementText);
                        edit.Apply();
                    }
                }
                finally
                {
                    _isCommitting = false;
                }
            }
            catch (Exception ex)
            {
                // Failures are passed to GardeRia.Error together with the method's qualified name.
                GardeRia.Error(ex, "selreLor.Autocomplete.SqlCompletionController.ExpandCommittedFunction");
            }
        }
    }
}
