// Stand-in for the host PC's relay server (the scripts\start-all.bat side, which commands Cursor; not in this repo).
// Listens on 127.0.0.1 (port 3847 unless CURSORMOTE_RELAY_PORT names another). The pairing code and the token are
// random unless CURSORMOTE_RELAY_CODE / CURSORMOTE_RELAY_TOKEN give them; the token is kept in .token. It prints
// the code, the token and the pair / connect links, and writes the pair link as a QR PNG (pair-qr.png, or CURSORMOTE_RELAY_QR).
// Serves POST /pair/exchange, GET /app and Socket.IO (token in the handshake auth). It keeps one Cursor state,
// sends state:full on connect and state:patch after each change, and applies each command with an ack.
const http = require('http');
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');
const { Server } = require('socket.io');
const QRCode = require('qrcode');

const port = Number(process.env.CURSORMOTE_RELAY_PORT || 3847);
const host = `127.0.0.1:${port}`;
const code = process.env.CURSORMOTE_RELAY_CODE || String(crypto.randomInt(100000, 1000000));
const tokenFile = path.join(__dirname, '.token'); // kept, so that a saved pairing outlives a restart
if (!fs.existsSync(tokenFile)) fs.writeFileSync(tokenFile, crypto.randomBytes(16).toString('hex'));
const token = process.env.CURSORMOTE_RELAY_TOKEN || fs.readFileSync(tokenFile, 'utf8').trim();
const qrPath = process.env.CURSORMOTE_RELAY_QR || path.join(__dirname, 'pair-qr.png');

const workspaceSection = 'Workspace';
const pinnedSection = 'Pinned';

const chats = [
  { id: 'chat-1', title: 'Fix login bug', messages: [
    { id: 'm1', type: 'user', text: 'Why does login fail on Safari?' },
    { id: 'm2', type: 'assistant', text: 'The cookie is set with SameSite=None but without Secure.' },
  ] },
  { id: 'chat-2', title: 'Write release notes', messages: [
    { id: 'm1', type: 'user', text: 'Draft release notes for 1.1' },
    { id: 'm2', type: 'assistant', text: 'Here is a draft: faster sync, dark mode, bug fixes.' },
  ] },
];

const state = {
  connected: true,
  agentStatus: 'idle',
  agentActivityText: 'Idle',
  mode: 'Agent',
  model: 'claude-4-sonnet',
  windows: [
    { id: 'win-1', title: 'webshop - Cursor', workspaceName: 'webshop', url: 'file:///home/dev/webshop' },
    { id: 'win-2', title: 'docs - Cursor', workspaceName: 'docs', url: 'file:///home/dev/docs' },
  ],
  activeWindowId: 'win-1',
  activeChatTab: 'Fix login bug',
  sidebarSections: [
    { id: 'sec-pinned', name: pinnedSection, type: 'pinned', expanded: true, chats: [] },
    { id: 'sec-workspace', name: workspaceSection, type: 'workspace', expanded: true, chats: [] },
  ],
  followUpQueue: null, // Cursor shows the follow-up queue only while it holds follow-ups
  pendingApprovalCount: 0,
  workingCount: 0,
  terminalCount: 1,
  generation: 1,
};
state.sidebarSections[1].chats = chats.map(c => c.id);

let pending = null; // the command waiting for approval
let events = []; // sent after the state patch of the command that raised them
let nextMessageId = 100;

const activeWindow = () => state.windows.find(w => w.id === state.activeWindowId);
const activeChat = () => chats.find(c => c.title === state.activeChatTab);
const findChat = (title, id) => chats.find(c => (id && c.id === id) || c.title === title);
const session = c => ({ id: c.id, title: c.title, isActive: c.title === state.activeChatTab, preview: (c.messages[c.messages.length - 1] || {}).text });

// The state in the shape BridgeClient.ParseState reads.
function snapshot() {
  const chat = activeChat();
  return {
    ...state,
    workspacePath: activeWindow().url.replace('file://', ''),
    chatTabs: chats.map(c => c.title),
    chatSessions: chats.map(session),
    sidebarSections: state.sidebarSections.map(s => ({ ...s, chats: s.chats.map(id => session(chats.find(c => c.id === id))) })),
    messages: (chat ? chat.messages : []).map((m, i) => ({ ...m, messageIndex: i })),
  };
}

const server = http.createServer((req, res) => {
  const url = new URL(req.url, `http://${host}`);
  if (req.method === 'POST' && url.pathname === '/pair/exchange') {
    let body = '';
    req.on('data', chunk => { body += chunk; });
    req.on('end', () => {
      let given = '';
      try { given = String(JSON.parse(body).code || '').trim(); } catch { /* answered below */ }
      const answer = given === code
        ? { ok: true, serverUrl: host, token }
        : { ok: false, error: 'Invalid pairing code' };
      console.log(`pair/exchange ${given || '(none)'}: ${answer.ok ? 'ok' : answer.error}`);
      res.writeHead(answer.ok ? 200 : 401, { 'Content-Type': 'application/json' });
      res.end(JSON.stringify(answer));
    });
    return;
  }
  if (req.method === 'GET' && url.pathname === '/app') {
    const ok = url.searchParams.get('token') === token;
    res.writeHead(ok ? 200 : 401, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end(ok
      ? '<!doctype html><title>Cursormote relay</title><h1>Cursor remote</h1><div id="app">Waiting for state...</div>'
      : '<!doctype html><title>Unauthorized</title><p>Unauthorized</p>');
    return;
  }
  res.writeHead(404, { 'Content-Type': 'text/plain' });
  res.end('Not found');
});

const io = new Server(server, { path: '/socket.io' });
io.use((socket, next) => {
  const auth = socket.handshake.auth || {};
  if (auth.authToken === token) return next();
  console.log('socket refused: wrong token');
  next(new Error('Unauthorized'));
});

function changed(before) {
  state.generation += 1;
  const after = snapshot();
  const patch = { generation: state.generation };
  for (const key of Object.keys(after)) {
    if (JSON.stringify(before[key]) !== JSON.stringify(after[key])) patch[key] = after[key];
  }
  io.emit('state:patch', patch);
}

function addMessage(chat, type, text, extra) {
  chat.messages.push({ id: `m${nextMessageId++}`, type, text, ...extra });
}

function finish(approved) {
  const chat = chats.find(c => c.id === pending.chatId);
  const tool = chat.messages.find(m => m.id === pending.messageId);
  delete tool.approvals;
  addMessage(chat, 'assistant', approved ? `Ran \`${tool.command}\`: done.` : 'Command rejected; nothing was run.');
  state.pendingApprovalCount = 0;
  state.workingCount = 0;
  state.agentStatus = 'idle';
  state.agentActivityText = approved ? 'Task completed' : 'Rejected';
  pending = null;
  if (approved && state.followUpQueue) { // the finished agent takes the queued follow-ups, and the queue goes
    addMessage(chat, 'user', state.followUpQueue.items.map(item => item.text).join('\n'));
    state.followUpQueue = null;
  }
  events.push(['attention:cleared']);
  if (approved) events.push(['task:completed', { workspaceName: activeWindow().workspaceName, chatTitle: chat.title }]);
}

// Each command returns an error text, or nothing when it was applied.
const commands = {
  'command:send_message'(data) {
    const text = String(data.text || '').trim();
    if (!text) return 'Message text is empty';
    if (pending) return 'The agent is waiting for approval';
    const chat = activeChat();
    addMessage(chat, 'user', text);
    const command = `echo "${text.replace(/"/g, '')}"`;
    addMessage(chat, 'tool', `Run ${command}`, { toolName: 'terminal', command, approvals: ['Run', 'Skip'] });
    pending = { chatId: chat.id, messageId: chat.messages[chat.messages.length - 1].id };
    state.agentStatus = 'waiting_approval';
    state.agentActivityText = `Waiting for approval: ${command}`;
    state.pendingApprovalCount = 1;
    state.workingCount = 1;
    events.push(['attention:required', {
      reason: 'approval',
      pendingApprovalCount: 1,
      agentActivityText: state.agentActivityText,
      workspaceName: activeWindow().workspaceName,
    }]);
  },
  'command:queue_follow_up'(data) {
    const text = String(data.text || '').trim();
    if (!text) return 'Follow-up text is empty';
    const queue = state.followUpQueue || { count: 0, items: [], options: [{ id: 'send-now', label: 'Send now' }] };
    const items = [...queue.items, { id: `q${nextMessageId++}`, index: queue.items.length, text }];
    state.followUpQueue = { ...queue, count: items.length, items }; // a new object, so changed() sees it against its snapshot
  },
  'command:approve'() {
    if (!pending) return 'Nothing to approve';
    finish(true);
  },
  'command:reject'() {
    if (!pending) return 'Nothing to reject';
    finish(false);
  },
  'command:switch_tab'(data) {
    const chat = findChat(data.tabTitle);
    if (!chat) return `Unknown chat: ${data.tabTitle}`;
    state.activeChatTab = chat.title;
  },
  'command:switch_window'(data) {
    if (!state.windows.some(w => w.id === data.windowId)) return `Unknown window: ${data.windowId}`;
    state.activeWindowId = data.windowId;
  },
  'command:new_chat'() {
    const chat = { id: `chat-${nextMessageId++}`, title: `New Chat ${chats.length + 1}`, messages: [] };
    chats.push(chat);
    state.sidebarSections.find(s => s.name === workspaceSection).chats.push(chat.id);
    state.activeChatTab = chat.title;
  },
  'command:composer_action'(data) {
    if (data.action !== 'mode' && data.action !== 'model') return `Unknown composer action: ${data.action}`;
    if (!data.id) return 'No value given';
    state[data.action] = data.id;
  },
  'command:sidebar_action'(data) {
    const section = state.sidebarSections.find(s => s.name === data.sectionName);
    if (!section) return `Unknown section: ${data.sectionName}`;
    if (data.action !== 'expand' && data.action !== 'collapse') return `Unknown sidebar action: ${data.action}`;
    section.expanded = data.action === 'expand';
  },
  'command:pin_chat'(data) {
    return moveChat(data, workspaceSection, pinnedSection);
  },
  'command:unpin_chat'(data) {
    return moveChat(data, pinnedSection, workspaceSection);
  },
};

commands['command:approve_all'] = commands['command:approve'];

function moveChat(data, fromName, toName) {
  const chat = findChat(data.tabTitle, data.chatId);
  if (!chat) return `Unknown chat: ${data.tabTitle || data.chatId}`;
  const from = state.sidebarSections.find(s => s.name === fromName);
  if (!from.chats.includes(chat.id)) return `Chat is not in ${fromName}`;
  from.chats = from.chats.filter(id => id !== chat.id);
  state.sidebarSections.find(s => s.name === toName).chats.push(chat.id);
}

io.on('connection', socket => {
  console.log(`client connected (${socket.id})`);
  socket.emit('state:full', snapshot());
  for (const [event, apply] of Object.entries(commands)) {
    socket.on(event, (data, ack) => {
      const before = snapshot();
      const error = apply(data || {});
      console.log(`${event} ${JSON.stringify(data || {})}: ${error || 'ok'}`);
      if (typeof ack === 'function') ack(error ? { ok: false, error } : { ok: true });
      if (!error) changed(before);
      for (const args of events.splice(0)) io.emit(...args);
    });
  }
  socket.on('disconnect', reason => console.log(`client disconnected (${reason})`));
});

server.listen(port, '127.0.0.1', async () => {
  const pairLink = `curzordroid://pair?host=${host}&code=${code}`;
  await QRCode.toFile(qrPath, pairLink);
  console.log(`Relay stand-in listening on http://${host}`);
  console.log(`Pairing code: ${code}`);
  console.log(`Token: ${token}`);
  console.log(`Pair link: ${pairLink}`);
  console.log(`Connect link: curzordroid://connect?host=${host}&token=${token}`);
  console.log(`Pairing QR: ${qrPath}`);
});
