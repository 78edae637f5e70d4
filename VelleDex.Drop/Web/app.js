// The phone page. Every call carries the intent header the server checks; a failed call shows its status.
const $ = id => document.getElementById(id);
const show = message => { $('status').textContent = message; };

async function call(path, options = {}) {
  const response = await fetch(path, { ...options, headers: { 'X-Kora': '1', ...options.headers } });
  if (!response.ok) throw new Error(`${path.split('?')[0]} failed: ${response.status}`);
  return response;
}

async function run(job) {
  try { await job(); } catch (error) { show(error.message); }
}

function item(content) {
  const li = document.createElement('li');
  li.append(content);
  return li;
}

async function refresh() {
  const state = await (await call('/api/state')).json();
  $('names').textContent = `${state.device} ⇄ ${state.pc}`;
  $('texts').replaceChildren(...state.texts.map(t => item(t.text)));
  $('files').replaceChildren(...state.files.map(f => {
    const button = document.createElement('button');
    button.textContent = `${f.name} (${f.size} bytes)`;
    button.addEventListener('click', () => run(() => download(f)));
    return item(button);
  }));
}

// A plain link cannot send the intent header, so the file is fetched and saved from a blob.
async function download(file) {
  const blob = await (await call(`/api/download/${encodeURIComponent(file.id)}`)).blob();
  const link = document.createElement('a');
  link.href = URL.createObjectURL(blob);
  link.download = file.name;
  link.click();
  setTimeout(() => URL.revokeObjectURL(link.href), 10000);
  show(`${file.name} downloaded.`);
}

$('text-form').addEventListener('submit', event => {
  event.preventDefault();
  run(async () => {
    await call('/api/text', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ text: $('text').value }),
    });
    $('text').value = '';
    show('Text sent.');
  });
});

$('file-form').addEventListener('submit', event => {
  event.preventDefault();
  const file = $('file').files[0];
  run(async () => {
    const answer = await (await call(`/api/upload?name=${encodeURIComponent(file.name)}&size=${file.size}`, { method: 'POST', body: file })).json();
    show(`${answer.name} sent.`);
  });
});

$('forget').addEventListener('click', () => run(async () => {
  await call('/api/forget', { method: 'POST' });
  show('Unpaired. Connect again from the PC to pair.');
}));

run(refresh);
