// The till's sale screen: plain calls to api/pos and the hardware endpoints, answers shown in #out.
const $ = id => document.getElementById(id);
let ctx, cart = [], customer = null, heldId = null, approval = null, receipt = null, report = null, returnable = null;
let retry = null;   // a checkout the till refused for want of a right, sent again once a manager approves

async function api(method, url, body) {
  const r = await fetch(url, { method, headers: body === undefined ? {} : { 'Content-Type': 'application/json' },
    body: body === undefined ? undefined : JSON.stringify(body) });
  if (r.status === 401) location.href = '/Login';
  const j = await r.json().catch(() => null);
  if (!r.ok || !j || !j.success) throw Object.assign(new Error((j && (j.message || j.title)) || r.status + ' ' + r.statusText), { status: r.status });
  return j.data;
}

async function hw(path, body) {
  const r = await fetch(ctx.hardwareBaseUrl + path, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) });
  if (!r.ok) throw new Error('Printer: ' + r.status + ' ' + r.statusText);
}

const show = data => { $('out').textContent = JSON.stringify(data, null, 2); };
const money = n => Number(n).toFixed(2);
const item = (text, ...buttons) => {
  const li = document.createElement('li');
  li.append(text + ' ', ...buttons);
  return li;
};
const button = (text, f) => {
  const b = document.createElement('button');
  b.textContent = text;
  b.onclick = e => { e.preventDefault(); run(f); };
  return b;
};
const option = (value, text) => new Option(text, value);

async function run(f) {
  $('msg').textContent = '';
  try { await f(); } catch (e) { $('msg').textContent = e.message; }
}
const on = (id, f) => { $(id)[$(id).tagName === 'FORM' ? 'onsubmit' : 'onclick'] = e => { e.preventDefault(); run(f); }; };

// ---- cart and display ----------------------------------------------------
function add(p) {
  if (!p) throw new Error('No product with that code.');
  const line = cart.find(l => l.productId === p.id);
  if (line) line.qty += p.scannedQuantity || 1;
  else cart.push({ productId: p.id, name: p.name, qty: p.scannedQuantity || 1, price: p.price, list: p.price, discount: 0, cost: p.costPrice, station: p.kitchenStation });
  draw();
}
const lineTotal = l => l.qty * l.price - (l.discount || 0);
const total = () => cart.reduce((s, l) => s + lineTotal(l), 0) * (1 - (Number($('billDiscount').value) || 0) / 100);
const number = (value, set) => {
  const i = document.createElement('input');
  i.type = 'number'; i.step = 'any'; i.value = value;
  i.onchange = () => { set(Number(i.value)); draw(); };
  return i;
};

function draw() {
  $('cart').replaceChildren(...cart.map(l => {
    const tr = document.createElement('tr');
    tr.append(...[l.name, number(l.qty, v => l.qty = v), number(l.price, v => l.price = v), number(l.discount || 0, v => l.discount = v),
      money(lineTotal(l)), button('Remove', () => { cart.splice(cart.indexOf(l), 1); draw(); })]
      .map(x => { const td = document.createElement('td'); td.append(x); return td; }));
    return tr;
  }));
  $('total').textContent = money(total());
  $('customer').textContent = customer ? customer.name : 'none';
  localStorage.setItem('pos-cart', JSON.stringify({ lines: cart, total: total() }));
}

$('billDiscount').onchange = draw;

function reset() { cart = []; customer = null; heldId = null; approval = null; retry = null; $('billDiscount').value = ''; draw(); }

// ---- session and catalog -------------------------------------------------
async function load() {
  ctx = await api('GET', '/api/pos/context');
  $('who').textContent = ctx.cashierName + ' · ' + ctx.branchName + ' · ' + ctx.terminalCode;
  shiftText(ctx.openShift);
  const cats = await api('GET', '/api/pos/categories');
  $('cats').replaceChildren(...cats.map(c => button(c.name, () => products('categoryId=' + c.id))));
  draw();
}
const shiftText = s => { $('shift').textContent = s && s.status === 0 ? 'Shift open since ' + new Date(s.openedAtUtc).toLocaleString() : 'No shift open'; };

async function products(query) {
  const page = await api('GET', '/api/pos/products?filter=1&' + query);
  $('products').replaceChildren(...page.items.map(p => button(p.name + ' ' + money(p.price), () => add(p))));
}
on('scan', async () => { add(await api('GET', '/api/pos/products/scan/' + encodeURIComponent($('code').value))); $('code').value = ''; });
on('search', () => products('q=' + encodeURIComponent($('q').value)));

// ---- shift ---------------------------------------------------------------
on('shiftOpen', async () => { const s = await api('POST', '/api/pos/shift/open', { openingFloat: Number($('float').value) }); shiftText(s); show(s); });
on('shiftClose', async () => { const s = await api('POST', '/api/pos/shift/close', { declaredCash: Number($('declared').value) }); shiftText(s); show(s); });

// ---- checkout and receipt ------------------------------------------------
// A price typed over the list price goes as the line's price; an untouched line lets the till price it.
const checkoutLines = () => cart.map(l => ({ productId: l.productId, quantity: l.qty, unitPrice: l.price === l.list ? null : l.price, discount: l.discount || 0 }));

// Sends a checkout with the manager's approval, if any; refused for want of a right, `again` runs once a manager approves.
async function checkout(body, again) {
  retry = null;
  try { return await api('POST', '/api/pos/checkout', { ...body, overrideUserId: approval && approval.userId, overridePin: approval && approval.pin }); }
  catch (e) { if (e.status === 403) retry = again; throw e; }
}

async function pay() {
  const r = await checkout({
    clientSaleId: crypto.randomUUID(), kind: 0, orderType: 0, tableId: $('table').value || null,
    customerId: customer && customer.id, heldOrderId: heldId, lines: checkoutLines(),
    billDiscountPercent: Number($('billDiscount').value) || null,
    payments: [{ method: Number($('method').value), amount: Number($('tendered').value) || total(), reference: null }] }, pay);
  showReceipt(r);
  reset();
  $('tendered').value = '';
  await hw('/hw/receipt', receipt);
}
on('pay', pay);

function showReceipt(r) {
  receipt = r.receipt;
  $('receipt').textContent = [receipt.title, ...receipt.headerLines, receipt.documentNo, new Date(receipt.occurredAtUtc).toLocaleString(), '',
    ...receipt.lines.map(l => l.description + '  ' + l.quantity + ' x ' + money(l.unitPrice) + '  ' + money(l.lineTotal)), '',
    'Total ' + money(receipt.grandTotal),
    ...receipt.payments.map(p => p.method + ' ' + money(p.amount)),
    'Change ' + money(r.changeDue), receipt.footer || ''].join('\n');
}
on('print', () => hw('/hw/receipt', receipt));
on('clear', reset);
on('preview', async () => show(await api('POST', '/api/pos/discounts/preview', {
  customerId: customer && customer.id,
  lines: cart.map(l => ({ productId: l.productId, quantity: l.qty, unitPrice: l.price, discount: l.discount || 0 })) })));

// ---- held orders and tables ----------------------------------------------
on('hold', async () => {
  show(await api('POST', '/api/pos/held', { id: heldId, label: $('holdLabel').value, tableId: $('table').value || null, cartJson: JSON.stringify(cart) }));
  reset();
});
on('held', async () => {
  const list = await api('GET', '/api/pos/held');
  $('heldList').replaceChildren(...list.map(h => item(h.label,
    button('Recall', () => { cart = JSON.parse(h.cartJson); heldId = h.id; draw(); }),
    button('Delete', async () => { show(await api('DELETE', '/api/pos/held/' + h.id)); $('held').click(); }))));
});
on('tables', async () => {
  const list = await api('GET', '/api/pos/tables');
  $('table').replaceChildren(option('', 'No table'), ...list.map(t => option(t.id, t.name + (t.occupied ? ' (occupied)' : ''))));
  show(list);
});

// ---- customers -----------------------------------------------------------
function customers(list) {
  $('custList').replaceChildren(...list.map(c => item(c.name + ' ' + c.phone,
    button('Pick', () => { customer = c; draw(); }),
    button('Credit', async () => show(await api('GET', '/api/pos/customers/' + c.id + '/credit'))),
    button('Loyalty', async () => show(await api('GET', '/api/pos/customers/' + c.id + '/loyalty'))),
    button('Prices', async () => show(await api('GET', '/api/pos/customers/' + c.id + '/prices?productIds=' + cart.map(l => l.productId).join(',')))))));
}
on('custSearch', async () => customers(await api('GET', '/api/pos/customers?q=' + encodeURIComponent($('custQ').value))));
on('custAdd', async () => customers([await api('POST', '/api/pos/customers', { name: $('custName').value, phone: $('custPhone').value, email: $('custEmail').value })]));

// ---- returns -------------------------------------------------------------
on('retFind', async () => {
  returnable = await api('GET', '/api/pos/returns/' + encodeURIComponent($('retNo').value));
  $('retLines').replaceChildren(...returnable.lines.map(l => {
    l.input = document.createElement('input');
    l.input.type = 'number'; l.input.step = 'any'; l.input.value = 0;
    return item(l.description + ' (' + l.returnableQty + ' returnable at ' + money(l.unitPrice - l.unitDiscount) + ')', l.input);
  }));
});
async function giveRefund() {
  const lines = returnable.lines.filter(l => Number(l.input.value) > 0);
  const r = await checkout({
    clientSaleId: crypto.randomUUID(), kind: 1, returnOfSaleId: returnable.saleId, orderType: 0, customerId: returnable.customerId,
    returnReason: $('retReason').value,
    lines: lines.map(l => ({ productId: l.productId, quantity: Number(l.input.value), unitPrice: null, returnOfLineId: l.lineId })),
    payments: [{ method: 0, amount: Number($('refund').value), reference: null }] }, giveRefund);
  showReceipt(r);
  $('retLines').replaceChildren();
}
on('retDo', giveRefund);

// ---- kitchen -------------------------------------------------------------
on('fire', async () => {
  const ticket = { station: $('station').value || null, orderLabel: $('holdLabel').value || null, tableId: $('table').value || null, note: null,
    lines: cart.map(l => ({ description: l.name, quantity: l.qty, note: null })) };
  const numbers = await api('POST', '/api/pos/kitchen/fire', [ticket]);
  show(numbers);
  // Each fired ticket prints on the kitchen printer (its print carries no ticket number).
  for (const _ of numbers) await hw('/hw/kot', { station: ticket.station || 'Kitchen', orderLabel: ticket.orderLabel || '',
    staffName: ctx.cashierName, atUtc: new Date().toISOString(), lines: ticket.lines });
});
on('stations', async () => show(await api('GET', '/api/pos/kitchen/stations')));
const statuses = ['New', 'Working', 'Ready', 'Served', 'Cancelled'];
on('tickets', async () => {
  const list = await api('GET', '/api/pos/kitchen/tickets?station=' + encodeURIComponent($('station').value));
  $('ticketList').replaceChildren(...list.map(t => item(t.ticketNo + ' ' + t.station + ' ' + statuses[t.status] + ': ' + t.lines.map(l => l.quantity + ' ' + l.description).join(', '),
    ...statuses.map((s, i) => button(s, async () => { show(await api('POST', '/api/pos/kitchen/' + t.id + '/status', { status: i })); $('tickets').click(); })))));
});

// ---- manager override ----------------------------------------------------
on('managers', async () => {
  const list = await api('GET', '/api/pos/override/managers');
  $('manager').replaceChildren(...list.map(m => option(m.userId, m.name + ' (' + m.role + ')')));
});
on('verify', async () => {
  const a = await api('POST', '/api/pos/override/verify', { userId: $('manager').value, pin: $('pin').value });
  approval = { userId: a.userId, pin: $('pin').value };
  $('pin').value = '';
  show(a);
  if (retry) await retry();
});

// ---- cash, wastage, reports ----------------------------------------------
on('cashCats', async () => {
  const list = await api('GET', '/api/pos/cash/categories');
  $('cashCat').replaceChildren(option('', 'No category'), ...list.map(c => option(c.id, c.name)));
});
on('cash', async () => show(await api('POST', '/api/pos/cash', {
  type: Number($('cashType').value), amount: Number($('cashAmount').value), categoryId: $('cashCat').value || null,
  reference: $('cashRef').value || null, paidTo: $('cashTo').value || null, note: $('cashNote').value || null })));
on('waste', async () => {
  show(await api('POST', '/api/pos/wastage', { branchId: ctx.branchId, reason: Number($('wasteReason').value), note: $('wasteNote').value || null,
    lines: cart.map(l => ({ productId: l.productId, quantity: l.qty, unitCost: l.cost })) }));
  reset();
});
on('reports', async () => {
  const list = await api('GET', '/api/pos/reports');
  $('report').replaceChildren(...list.map(r => option(r.key, r.group + ': ' + r.title)));
});
on('runReport', async () => { report = await api('GET', '/api/pos/reports/' + encodeURIComponent($('report').value)); show(report); });
on('printReport', () => hw('/hw/report', report));

// ---- script errors go to the server --------------------------------------
const reportError = (message, detail) => fetch('/api/pos/client-error', { method: 'POST', headers: { 'Content-Type': 'application/json' },
  body: JSON.stringify({ message: String(message), detail: detail || null, path: location.pathname }) });
window.onerror = (message, source, line, column, error) => { reportError(message, error && error.stack); };
window.onunhandledrejection = e => { reportError(e.reason && e.reason.message || e.reason, e.reason && e.reason.stack); };

run(load);
