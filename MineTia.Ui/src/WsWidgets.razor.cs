/*
 * Renders one editable card of risk limits per FIX session's account and writes the edits back
 * through the risk service when Save is clicked. Edits live in a per-account buffer of cloned
 * limits, created the first time a card renders, so re-renders triggered by the service's Changed
 * event don't overwrite what the user has typed. The component subscribes to Changed on
 * initialization and unsubscribes on dispose. Number inputs show zero as empty, and parsing turns
 * blank, unparseable or non-positive text into zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MineTia.Core.Services;

namespace MineTia.Ui
{
    /// <summary>
    /// Pre-trade risk-guardrail settings, one card per FIX account.
    /// </summary>
    public class RiskSettings : ComponentBase, IDisposable
    {
        [Inject] private RiskService Risk { get; set; } = default!;
        [Inject] private FixSessionManager Mgr { get; set; } = default!;

        // Per-account in-progress edits, keyed by FixAccount.Id. Seeded from the stored
        // limits once (so typing isn't clobbered by a re-render), Saved explicitly.
        private readonly Dictionary<long, RiskLimits> _edits = new();
        /// <summary>
        /// Only one account shows the confirmation at a time; it is set only in Save and never
        /// cleared, so the chip stays until another account is saved.
        /// </summary>
        private long _saved; // account id just saved → brief "saved" confirmation

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Each field is wrapped in its own region so its inner sequence numbers 0–5 don't
            // collide with the outer ones; onchange writes the parsed text back into the buffered
            // model through the supplied setter.
            void NumberField(int seq, string label, string value, Action<ChangeEventArgs> onChange)
            {
                builder.OpenRegion(seq);
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "field mono");
                builder.AddMarkupContent(2, "<label>" + label + "</label>\n");
                builder.OpenElement(3, "input");
                builder.AddAttribute(4, "value", value);
                builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, onChange));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseRegion();
            }

            builder.AddMarkupContent(0, "<div class=\"ws-seclabel\">Pre-trade risk guardrails</div>\n");
            builder.AddMarkupContent(1, "<div class=\"risk-hint\">Limits gate every order at the single choke point. <b>0 = no limit.</b>\n    Oversized / net / position breaches are rejected; large orders confirm; a max-daily-loss breach disables new\n    entries (closes still allowed).</div>");

            // Every card reuses the same fixed sequence numbers 2–31, which the render-tree diff
            // relies on to match elements between renders.
            foreach (var session in Mgr.Sessions)
            {
                var acc = session.Account;
                // Model returns the same buffered instance on every render, so the setters below
                // change the copy, not the service's stored limits.
                var m = Model(acc.Id);

                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "risk-card");

                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "risk-card-h");
                builder.OpenElement(6, "span");
                builder.AddMarkupContent(7, "▦ Risk limits — ");
                builder.AddContent(8, acc.Name);
                builder.CloseElement();
                if (Risk.IsDisabled(acc.Id))
                    builder.AddMarkupContent(9, "<span class=\"rchip off\">DISABLED</span>");
                if (_saved == acc.Id)
                    builder.AddMarkupContent(10, "<span class=\"risk-saved\">saved</span>");
                builder.CloseElement();
                builder.AddMarkupContent(11, "\n");

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "risk-card-b");

                NumberField(14, "Max lot per order", Fmt(m.MaxLot), e => m.MaxLot = Parse(e.Value));
                builder.AddMarkupContent(15, "\n");
                // This is an int, so it skips Fmt; the parsed double is truncated by the cast,
                // e.g. "2.7" becomes 2.
                NumberField(16, "Max open positions",
                    m.MaxOpenPositions == 0 ? "" : m.MaxOpenPositions.ToString(),
                    e => m.MaxOpenPositions = (int)Parse(e.Value));
                builder.AddMarkupContent(17, "\n");
                NumberField(18, "Max net lots (per symbol)", Fmt(m.MaxNetLots), e => m.MaxNetLots = Parse(e.Value));
                builder.AddMarkupContent(19, "\n");
                NumberField(20, "Confirm over (lots)", Fmt(m.ConfirmOverLots), e => m.ConfirmOverLots = Parse(e.Value));
                builder.AddMarkupContent(21, "\n");
                NumberField(22, "Max daily loss ($)", Fmt(m.MaxDailyLoss), e => m.MaxDailyLoss = Parse(e.Value));
                builder.AddMarkupContent(23, "\n");

                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "field");
                builder.AddMarkupContent(26, "<label>&nbsp;</label>\n");
                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "class", "btn primary");
                builder.AddAttribute(29, "style", "width:100%");
                // acc is declared inside the loop, so each button's lambda captures and saves its
                // own account.
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Save(acc.Id)));
                builder.AddContent(31, "Save limits");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            if (!Mgr.Sessions.Any())
                builder.AddMarkupContent(32, "<div class=\"risk-hint\">No FIX accounts configured — add one to set its guardrails.</div>");
        }

        protected override void OnInitialized() => Risk.Changed += OnChanged;
        /// <summary>
        /// InvokeAsync runs StateHasChanged through the component's dispatcher, so a Changed event
        /// raised on another thread can still trigger a re-render.
        /// </summary>
        private void OnChanged() => InvokeAsync(StateHasChanged);
        private RiskLimits Model(long accountId)
        {
            if (!_edits.TryGetValue(accountId, out var rl))
            {
                // The clone keeps typing from touching the service's object before Save; the entry
                // is kept afterwards, so later renders show the buffered values rather than
                // reloading.
                rl = Risk.GetLimits(accountId).Clone();
                _edits[accountId] = rl;
            }
            return rl;
        }
        private void Save(long accountId)
        {
            // The buffered instance itself is handed to the service.
            Risk.SaveLimits(accountId, Model(accountId));
            _saved = accountId;
            StateHasChanged();
        }
        // 0 = no limit; display empty for 0 so the input reads as "unset".
        private static string Fmt(double v) => v == 0 ? "" : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Invariant culture with NumberStyles.Any accepts thousands separators: "1,000" gives
        /// 1000, "1.5" gives 1.5, while "-3", "abc" and null all give 0.
        /// </summary>
        private static double Parse(object? v)
        {
            var s = v?.ToString();
            return double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0 ? d : 0;
        }
        /// <summary>
        /// Unsubscribing stops the service from holding the disposed component and calling
        /// StateHasChanged on it.
        /// </summary>
        public void Dispose() => Risk.Changed -= OnChanged;
    }
}
