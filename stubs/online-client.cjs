// Stand-in for the local workbench service (app/member/online-client.cjs of the bundled runtime), used
// only off Windows. It proves its secret to the desktop program, keeps the desktop host open or
// closed, and reads and pauses the jobs in desk.json beside instance.json. It runs until it is ended.
const crypto = require('crypto'), fs = require('fs'), http = require('http'), os = require('os'), path = require('path');
// The folder that Desktop's ProfileDir() names, with Mono's local application data folder as fallback.
const folder = path.resolve(process.env.LOCALAPPDATA || process.env.XDG_DATA_HOME || path.join(os.homedir(), '.local', 'share'), 'BriririoCloudClient');
const deskFile = path.join(folder, 'desk.json'), secret = crypto.randomBytes(32).toString('hex'), hosts = {};
// The state is read at each request, so a run can change desk.json while the program runs.
const readDesk = () => ({ logged: true, sessionExpired: false, jobs: [], ...(fs.existsSync(deskFile) ? JSON.parse(fs.readFileSync(deskFile, 'utf8')) : {}) });

http.createServer((request, response) => {
  let body = '';
  request.on('data', chunk => body += chunk).on('end', () => {
    console.log(request.method, request.url, body);
    const desk = readDesk(), input = body ? JSON.parse(body) : {};
    const send = (status, answer) => response.writeHead(status, { 'content-type': 'application/json' }).end(JSON.stringify(answer));
    if (request.method === 'GET' && request.url === '/instance-proof') {
      // The same text that Desktop's CloudInstance signs: its fixed prefix and its challenge.
      const proof = crypto.createHmac('sha256', secret).update('https://workbench.example/' + request.headers['x-briririo-challenge']);
      return response.writeHead(200, { 'content-type': 'text/plain' }).end(proof.digest('hex'));
    }
    if (request.method !== 'POST') return send(404, {});
    if (request.url === '/api/desktopHost') {
      if (request.headers['x-workspace-token'] !== secret) return send(401, {});
      hosts[input.id] = input.open;
      return send(200, { sessionExpired: desk.sessionExpired });
    }
    if (request.url === '/api/state') return send(200, { logged: desk.logged });
    if (request.url === '/api/deskHome') return send(200, { jobs: desk.jobs, busy: desk.jobs.some(job => job.state === '运行中') });
    if (request.url === '/api/deskPause') {
      for (const job of desk.jobs) if (job.id === input.id && ['运行中', '排队中'].includes(job.state)) job.state = '已暂停';
      fs.writeFileSync(deskFile, JSON.stringify(desk));
      return send(200, {});
    }
    send(404, {});
  });
}).listen(0, '127.0.0.1', function () {
  fs.mkdirSync(folder, { recursive: true });
  fs.writeFileSync(path.join(folder, 'instance.json'), JSON.stringify({ url: `http://127.0.0.1:${this.address().port}/#${secret}` }));
});
