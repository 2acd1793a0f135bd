// 수동 모드 페이지 스크립트 (window.__ECPicker): ManualBrowserWindow가 모든 문서·프레임에 넣는다.
// 목록 항목·열·페이지 넘기기·상세 링크를 클릭으로 가르치고, 수집할 때 현재 페이지의 행을 읽는다.
// 창에는 window.chrome.webview.postMessage(JSON 문자열)로 알린다.
(function () {
    'use strict';
    if (window.__ECPicker) return;

    const MARK = 'data-ec-mark';
    const CLICKABLE = 'a, button, [role=button], [role=link], input[type=button], input[type=submit], [onclick]';
    const PAGER = '[class*=paging i], [class*=pagination i], [class*=pager i], [class*=page_navi i], nav[aria-label*=page i], #paging';
    const NEXT_TEXT = /^(다음|next|›|»|>|▶|→)/i;
    const MORE_TEXT = /^(더\s*보기|more|load more|show more)/i;

    const state = {
        mode: 'idle', blockNav: false, crawling: false,
        itemSelector: null, itemCount: 0, columns: [], detailColumns: [],
        nextSelector: null, nextStrategy: null, detailLinkSelector: null
    };

    function post(msg) {
        try { window.chrome.webview.postMessage(JSON.stringify(msg)); } catch (_) { }
    }

    function text(el) {
        return ((el && (el.innerText || el.textContent)) || '').replace(/\s+/g, ' ').trim();
    }

    function queryAll(root, sel) {
        if (!sel) return [];
        if (sel === ':scope') return [root];
        try { return Array.from(root.querySelectorAll(sel)); } catch (_) { return []; }
    }

    function usableClasses(el) {
        return Array.from(el.classList || []).filter(c => /^-?[A-Za-z_][\w-]*$/.test(c)).sort();
    }

    // tag + classes; with nth-of-type when siblings of the same shape would otherwise be ambiguous.
    function step(el, withPosition) {
        const tag = el.tagName.toLowerCase();
        const s = tag + usableClasses(el).map(c => '.' + CSS.escape(c)).join('');
        const parent = el.parentElement;
        if (!withPosition || !parent) return s;
        const same = Array.from(parent.children).filter(c => c.tagName === el.tagName);
        const alike = same.filter(c => c.matches(s));
        return alike.length <= 1 ? s : `${tag}:nth-of-type(${same.indexOf(el) + 1})${s.slice(tag.length)}`;
    }

    // A path that matches this element in the document: anchored at an id or at body.
    function documentPath(el) {
        const steps = [];
        for (let cur = el; cur && cur.nodeType === 1; cur = cur.parentElement) {
            if (cur.id && /^[A-Za-z][\w-]*$/.test(cur.id)) { steps.unshift('#' + CSS.escape(cur.id)); break; }
            if (cur === document.body || cur === document.documentElement) { steps.unshift(cur.tagName.toLowerCase()); break; }
            steps.unshift(step(cur, true));
        }
        return steps.join(' > ');
    }

    // The shortest selector that finds exactly this element in the document.
    function uniqueSelector(el) {
        const own = step(el, false);
        if (own.includes('.') && queryAll(document, own).length === 1) return own;
        return documentPath(el);
    }

    function relativeSelector(row, el) {
        if (el === row) return ':scope';
        const steps = [];
        for (let cur = el; cur && cur !== row; cur = cur.parentElement) steps.unshift(step(cur, true));
        return steps.join(' > ');
    }

    function rowOf(el) {
        if (!state.itemSelector || !el) return null;
        for (let cur = el; cur && cur.nodeType === 1; cur = cur.parentElement) {
            try { if (cur.matches(state.itemSelector)) return cur; } catch (_) { return null; }
        }
        return null;
    }

    // The repeated list item around the clicked element: the nearest ancestor with same-shaped siblings.
    function findItem(el) {
        let fallback = null;
        for (let cur = el; cur && cur.parentElement && cur !== document.body; cur = cur.parentElement) {
            const shape = step(cur, false);
            const alike = Array.from(cur.parentElement.children).filter(c => c.matches(shape));
            if (alike.length >= 3) return { el: cur, shape, count: alike.length };
            if (alike.length === 2 && !fallback) fallback = { el: cur, shape, count: 2 };
        }
        return fallback;
    }

    function itemSelectorFor(found) {
        if (found.shape.includes('.') && queryAll(document, found.shape).length === found.count) return found.shape;
        return documentPath(found.el.parentElement) + ' > ' + found.shape;
    }

    function valueOf(el, attr) {
        if (!attr) return text(el);
        if (attr === 'href' && el.href) return el.href;
        if (attr === 'src' && el.currentSrc) return el.currentSrc;
        if (attr === 'src' && el.src) return el.src;
        return el.getAttribute(attr) || '';
    }

    function attrFor(el) {
        if (el.tagName === 'IMG') return 'src';
        return null;
    }

    function proposedName(el, attr, used) {
        let base = attr === 'src' ? '이미지' : attr === 'href' ? '링크' : '';
        if (!base) {
            const t = text(el);
            base = t.length > 0 && t.length <= 12 ? t : '열';
        }
        let name = base, n = 2;
        while (used.some(c => c.name === name)) name = `${base} ${n++}`;
        return name;
    }

    function paint() {
        document.querySelectorAll('[' + MARK + ']').forEach(n => n.removeAttribute(MARK));
        let painted = 0;
        const rows = queryAll(document, state.itemSelector);
        rows.forEach(r => r.setAttribute(MARK, 'item'));
        rows.forEach(r => state.columns.forEach(c => queryAll(r, c.selector).forEach(n => {
            if (n !== r) { n.setAttribute(MARK, 'column'); painted++; }
        })));
        state.detailColumns.forEach(c => queryAll(document, c.selector).slice(0, 1).forEach(n => n.setAttribute(MARK, 'column')));
        return painted;
    }

    function postState() {
        state.itemCount = queryAll(document, state.itemSelector).length;
        paint();
        post({
            type: 'state',
            itemSelector: state.itemSelector, itemCount: state.itemCount,
            columns: state.columns.map(c => ({ name: c.name, selector: c.selector, attr: c.attr || null })),
            detailColumns: state.detailColumns.map(c => ({ name: c.name, selector: c.selector, attr: c.attr || null })),
            nextSelector: state.nextSelector, nextStrategy: state.nextStrategy,
            detailLinkSelector: state.detailLinkSelector
        });
    }

    function cleanHtml(el) {
        const clone = el.cloneNode(true);
        clone.removeAttribute(MARK);
        clone.querySelectorAll('[' + MARK + ']').forEach(n => n.removeAttribute(MARK));
        clone.querySelectorAll('script, style').forEach(n => n.remove());
        return clone.outerHTML.slice(0, 4000);
    }

    // ---- pagination ----

    function clickableOf(el) {
        return el && el.closest ? el.closest(CLICKABLE) : null;
    }

    function isDisabled(el) {
        return !el || el.disabled || el.getAttribute('aria-disabled') === 'true' || /\bdisabled\b/i.test(el.className || '');
    }

    function looksNext(el) {
        const label = (el.getAttribute('aria-label') || '') + ' ' + (el.getAttribute('title') || '');
        return NEXT_TEXT.test(text(el)) || /다음|next/i.test(label) || (el.getAttribute('rel') || '') === 'next'
            || /\bnext\b/i.test(el.className || '');
    }

    function pagerOf(el) {
        return el && el.closest ? el.closest(PAGER) : null;
    }

    // The container of page controls that a learned selector points to (the selector itself, or around it).
    function pagerFor(selector) {
        const el = queryAll(document, selector)[0];
        if (!el) return null;
        if (!el.matches(CLICKABLE)) return el;
        return pagerOf(el) || el.parentElement;
    }

    function pageLink(container, page) {
        return Array.from(container.querySelectorAll(CLICKABLE))
            .find(c => text(c) === String(page) && !isDisabled(c)) || null;
    }

    function nextTarget(selector, targetPage) {
        const el = queryAll(document, selector)[0];
        if (!el) return null;
        if (el.matches(CLICKABLE)) return isDisabled(el) ? null : el;
        const numbered = targetPage ? pageLink(el, targetPage) : null;
        if (numbered) return numbered;
        return Array.from(el.querySelectorAll(CLICKABLE)).find(c => looksNext(c) && !isDisabled(c)) || null;
    }

    function center(el) {
        if (!el) return null;
        el.scrollIntoView({ block: 'center', inline: 'center' });
        const r = el.getBoundingClientRect();
        if (r.width <= 0 || r.height <= 0) return null;
        return { x: r.left + r.width / 2, y: r.top + r.height / 2 };
    }

    // ---- clicks in the page ----

    function learnNext(el) {
        const c = clickableOf(el);
        const pager = pagerOf(el);
        if (c && /^\d+$/.test(text(c)) && pager) {
            state.nextSelector = uniqueSelector(pager);
            state.nextStrategy = 'smart';
        } else if (c && (looksNext(c) || MORE_TEXT.test(text(c)) || pager)) {
            state.nextSelector = uniqueSelector(c);
            state.nextStrategy = 'fixed';
        } else {
            post({ type: 'commitRejected', kind: 'next' });
            return;
        }
        post({ type: 'learnedNext', selector: state.nextSelector, strategy: state.nextStrategy });
        postState();
    }

    function learnPaginationUrl(el) {
        const a = el.closest ? el.closest('a[href]') : null;
        if (a && !/^javascript:/i.test(a.getAttribute('href') || '') && a.getAttribute('href') !== '#') {
            post({ type: 'learnedPaginationUrl', href: a.href });
            return;
        }
        const c = clickableOf(el);
        const pager = pagerOf(el);
        if (c && pager && (/^\d+$/.test(text(c)) || looksNext(c))) {
            state.nextSelector = uniqueSelector(pager);
            state.nextStrategy = 'smart';
            post({ type: 'learnedNextFromPagination', selector: state.nextSelector, strategy: 'smart' });
            postState();
            return;
        }
        post({ type: 'commitRejected', kind: 'pagination' });
    }

    function pick(el) {
        if (window !== window.top) post({ type: 'iframePickDetected', url: location.href, mode: state.mode });
        switch (state.mode) {
            case 'item': {
                const found = findItem(el);
                if (!found) { post({ type: 'commitRejected', kind: 'item' }); return; }
                state.itemSelector = itemSelectorFor(found);
                const rows = queryAll(document, state.itemSelector);
                post({
                    type: 'itemPicked', itemSelector: state.itemSelector, itemCount: rows.length,
                    pageUrl: location.href, frameUrl: location.href, sampleHtml: rows.slice(0, 3).map(cleanHtml)
                });
                postState();
                return;
            }
            case 'columns': {
                const row = rowOf(el);
                if (!row) { post({ type: 'commitRejected', kind: 'column' }); return; }
                const attr = attrFor(el);
                post({
                    type: 'columnNamePrompt', selector: relativeSelector(row, el), attr,
                    proposed: proposedName(el, attr, state.columns), frameUrl: location.href
                });
                return;
            }
            case 'detail-columns': {
                const attr = attrFor(el);
                post({
                    type: 'detailColumnNamePrompt', selector: uniqueSelector(el), attr,
                    proposed: proposedName(el, attr, state.detailColumns), frameUrl: location.href
                });
                return;
            }
            case 'detail-link': {
                const row = rowOf(el);
                const a = el.closest ? el.closest('a[href]') : null;
                if (!row || !a || !(row.contains(a) || a.contains(row))) { post({ type: 'commitRejected', kind: 'detail' }); return; }
                state.detailLinkSelector = relativeSelector(row, row.contains(a) ? a : row);
                post({ type: 'learnedDetailLink', selector: state.detailLinkSelector });
                postState();
                return;
            }
            case 'next': learnNext(el); return;
            case 'pagination-url': learnPaginationUrl(el); return;
        }
    }

    let hoverBox = null;
    function hover(el) {
        if (!hoverBox) {
            hoverBox = document.createElement('ec-picker-hover');
            hoverBox.style.cssText = 'position:fixed;pointer-events:none;z-index:2147483647;border:2px solid #7c3aed;background:rgba(124,58,237,.08);display:none';
            (document.body || document.documentElement).appendChild(hoverBox);
        }
        const r = el && el.getBoundingClientRect ? el.getBoundingClientRect() : null;
        if (!r || state.mode === 'idle' || state.crawling) { hoverBox.style.display = 'none'; return; }
        Object.assign(hoverBox.style, { display: 'block', left: r.left + 'px', top: r.top + 'px', width: r.width + 'px', height: r.height + 'px' });
    }

    function picking() {
        return !state.crawling && state.mode !== 'idle';
    }

    document.addEventListener('mouseover', e => { if (picking()) hover(e.target); }, true);
    document.addEventListener('click', e => {
        if (!e.isTrusted) return;
        if (picking()) {
            e.preventDefault();
            e.stopImmediatePropagation();
            pick(e.target);
        } else if (state.blockNav && !state.crawling && e.target.closest && e.target.closest('a[href], button[type=submit], input[type=submit]')) {
            e.preventDefault();
        }
    }, true);
    document.addEventListener('submit', e => { if (state.blockNav && !state.crawling) e.preventDefault(); }, true);

    function ensureStyle() {
        if (document.getElementById('__ec_picker_style')) return;
        const style = document.createElement('style');
        style.id = '__ec_picker_style';
        style.textContent = '[' + MARK + '=item]{outline:2px solid #7c3aed !important}[' + MARK + '=column]{outline:2px solid #f97316 !important}';
        (document.head || document.documentElement).appendChild(style);
    }

    function toColumn(c) {
        return { name: c.name || '', selector: c.selector || '', attr: c.attr || c.attribute || null };
    }

    window.__ECPicker = {
        setMode(mode) { state.mode = mode || 'idle'; hover(null); },
        setBlockPageNavigation(block) { state.blockNav = !!block; },
        setCrawling(crawling) { state.crawling = !!crawling; hover(null); },
        reset() {
            Object.assign(state, {
                itemSelector: null, columns: [], detailColumns: [], nextSelector: null, nextStrategy: null, detailLinkSelector: null
            });
            postState();
        },
        restore(s) {
            s = s || {};
            state.itemSelector = s.itemSelector || null;
            state.columns = (s.columns || []).map(toColumn);
            state.detailColumns = (s.detailColumns || []).map(toColumn);
            state.nextSelector = s.nextSelector || null;
            state.nextStrategy = s.nextStrategy || null;
            state.detailLinkSelector = s.detailLinkSelector || null;
            postState();
        },
        commitColumn(c) {
            if (!c || !c.selector) { post({ type: 'commitRejected', kind: 'column' }); return; }
            state.columns.push(toColumn(c));
            postState();
        },
        commitDetailColumn(c) {
            if (!c || !c.selector) { post({ type: 'commitRejected', kind: 'detail' }); return; }
            state.detailColumns.push(toColumn(c));
            postState();
        },
        removeColumn(i) { state.columns.splice(i, 1); postState(); },
        removeDetailColumn(i) { state.detailColumns.splice(i, 1); postState(); },
        renameColumn(i, name) { if (state.columns[i]) state.columns[i].name = name; postState(); },
        renameDetailColumn(i, name) { if (state.detailColumns[i]) state.detailColumns[i].name = name; postState(); },
        applyManualAiResult(p) {
            p = p || {};
            state.columns = (p.fields || []).map(toColumn).filter(c => c.selector);
            if (p.detailLinkSelector) state.detailLinkSelector = p.detailLinkSelector;
            postState();
            return paint();
        },
        queryCount(sel) { return queryAll(document, sel).length; },
        waitForQuietDom(quietMs, timeoutMs) {
            return new Promise(resolve => {
                let quietTimer = null;
                const done = ok => { observer.disconnect(); clearTimeout(quietTimer); clearTimeout(limit); resolve(ok); };
                const observer = new MutationObserver(() => { clearTimeout(quietTimer); quietTimer = setTimeout(() => done(true), quietMs); });
                const limit = setTimeout(() => done(false), timeoutMs);
                observer.observe(document.documentElement, { childList: true, subtree: true, characterData: true });
                quietTimer = setTimeout(() => done(true), quietMs);
            });
        },
        listRowsOnCurrentPage(p) {
            p = p || {};
            const rows = [], hrefs = [];
            for (const row of queryAll(document, p.itemSelector)) {
                const values = {};
                (p.columns || []).forEach((c, i) => {
                    const index = c.index == null ? i : c.index;
                    const attr = c.attribute || c.attr || null;
                    values['__c' + index] = queryAll(row, c.selector).map(n => valueOf(n, attr)).filter(v => v).join('\n');
                });
                rows.push(values);
                if (p.detailLinkSelector) {
                    const link = queryAll(row, p.detailLinkSelector)[0];
                    const a = link ? (link.closest('a[href]') || link.querySelector('a[href]')) : null;
                    hrefs.push(a ? a.href : null);
                }
            }
            return { rows, hrefs };
        },
        extractDetailFromCurrentDocument(p) {
            const out = {};
            ((p && p.columns) || []).forEach((c, i) => {
                const el = queryAll(document, c.selector)[0];
                out['__d' + (c.index == null ? i : c.index)] = el ? valueOf(el, c.attribute || c.attr || null) : '';
            });
            return out;
        },
        listFingerprint(p) {
            const rows = queryAll(document, p && (p.itemSelector || p.sel));
            if (!rows.length) return '';
            return rows.length + '|' + text(rows[0]).slice(0, 200) + '|' + text(rows[rows.length - 1]).slice(0, 200);
        },
        readActivePaginationPage(selector) {
            const pager = pagerFor(selector);
            if (!pager) return null;
            const active = pager.querySelector('[aria-current=page], .active, .on, .current, .selected, strong, em');
            const n = active ? parseInt(text(active), 10) : NaN;
            return isNaN(n) ? null : n;
        },
        clickNext(selector, targetPage) {
            const el = nextTarget(selector, targetPage);
            if (!el) return false;
            el.click();
            return true;
        },
        clickPaginationToPage(selector, page) {
            const pager = pagerFor(selector);
            const el = pager ? pageLink(pager, page) : null;
            if (!el) return false;
            el.click();
            return true;
        },
        getClickTargetCenter(selector, targetPage) { return center(nextTarget(selector, targetPage)); },
        getDetailClickCenter(itemSelector, detailSelector, rowIndex) {
            const row = queryAll(document, itemSelector)[rowIndex];
            return row ? center(queryAll(row, detailSelector)[0]) : null;
        },
        scrollPaginationIntoView(selector) {
            const el = queryAll(document, selector)[0];
            if (!el) return false;
            el.scrollIntoView({ block: 'center' });
            return true;
        },
        infiniteScrollOnce(p) {
            const rows = queryAll(document, p && (p.sel || p.itemSelector));
            if (rows.length) rows[rows.length - 1].scrollIntoView({ block: 'end' });
            window.scrollTo(0, document.documentElement.scrollHeight);
            const more = Array.from(document.querySelectorAll(CLICKABLE)).find(c => MORE_TEXT.test(text(c)) && !isDisabled(c));
            return { rows: rows.length, moreCenter: more ? center(more) : null };
        },
        autoDetectPagination() {
            for (const pager of document.querySelectorAll(PAGER)) {
                const numbers = Array.from(pager.querySelectorAll(CLICKABLE)).filter(c => /^\d+$/.test(text(c)));
                if (numbers.length >= 2 || Array.from(pager.querySelectorAll(CLICKABLE)).some(looksNext))
                    return { selector: uniqueSelector(pager), strategy: 'smart', kind: 'pagination' };
            }
            const more = Array.from(document.querySelectorAll(CLICKABLE)).find(c => MORE_TEXT.test(text(c)) && !isDisabled(c));
            return more ? { selector: uniqueSelector(more), strategy: 'fixed', kind: 'loadmore' } : null;
        }
    };

    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', () => { ensureStyle(); post({ type: 'ready' }); });
    else { ensureStyle(); post({ type: 'ready' }); }
})();
