// Stand-in for the Socket.IO hub that MJPEGServer connects to; the real hub is another program,
// not in this repo. It asks each client its "type", logs every event it receives, relays
// "mjpeg-run" and "mjpeg-close" between "mjpeg" clients and the others, and emits each line
// "EVENT PAYLOAD" typed on its standard input to the "mjpeg" clients.
const io = require('socket.io')(27519);
const readline = require('readline');

function mjpegClients() {
    return Object.values(io.sockets.connected).filter((client) => client.clientType === 'mjpeg');
}

io.on('connection', (socket) => {
    console.log('[Hub] - Connected: ' + socket.id);
    socket.use((packet, next) => {
        const [event, ...args] = packet;
        console.log('[Hub] - ' + socket.id + ' ' + event + ' ' + JSON.stringify(args));
        if (event === 'type') {
            socket.clientType = args[0];
        } else if (event === 'mjpeg-run' || event === 'mjpeg-close') {
            if (socket.clientType === 'mjpeg') {
                socket.broadcast.emit(event, ...args);
            } else {
                mjpegClients().forEach((client) => client.emit(event, ...args));
            }
        }
        next();
    });
    socket.on('disconnect', () => console.log('[Hub] - Disconnected: ' + socket.id));
    socket.emit('type');
});

readline.createInterface({ input: process.stdin }).on('line', (line) => {
    if (!line.trim()) {
        return;
    }
    const space = line.indexOf(' ');
    const event = space < 0 ? line : line.slice(0, space);
    const payload = space < 0 ? '' : line.slice(space + 1);
    mjpegClients().forEach((client) => client.emit(event, payload));
});

console.log('[Hub] - Listening on 27519');
