// Stand-in for the worker apps/member-client/native.cjs: it links to no remote PC. A child process stands for
// the streaming client's window. It reads the client's JSON lines and prints {type, deviceId, state, windowOpen, message}.
const { spawn } = require('child_process');
let session = null, stream = null;

function say(state, message) {
    console.log(JSON.stringify({ type: session.type, deviceId: session.deviceId, state, windowOpen: !!stream, message: message || '' }));
}
function open() {
    if (!stream) {
        const window = stream = spawn(process.execPath, ['-e', 'process.stdin.resume()', 'SelteBex-Stream'], { stdio: ['pipe', 'ignore', 'ignore'] });
        window.on('exit', () => {
            if (stream !== window) return;
            stream = null;
            say(session.type === 'gp' ? 'exit-choice' : 'standby');
        });
    }
    say('playing');
}
function hide() {
    const window = stream;
    stream = null;
    if (window) window.kill();
}
function stop() {
    hide();
    if (session) say('closed');
    process.exit(0);
}

require('readline').createInterface({ input: process.stdin }).on('line', line => {
    const message = JSON.parse(line);
    if (message.command === 'connect') {
        session = message;
        if (!/(^|;\s*)portal_account=[^;]+/.test(message.cookie || '')) {
            say('error', '로그인 정보가 없어 원격 PC에 연결하지 못했습니다.');
            process.exit(1);
        }
        say('connecting', '원격 PC에 연결하고 있습니다 (화질: ' + (message.qualityProfile || '기본') + ')');
        if (message.standby && !message.openNow) say('standby');
        else open();
    } else if (session && (message.command === 'open' || message.command === 'cancel-close')) open();
    else if (session && message.command === 'hide') { hide(); say('standby'); }
    else if (message.command === 'stop') stop();
}).on('close', stop);
