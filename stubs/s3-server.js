// Stand-in for the Amazon S3 bucket that holds the firmwares and setups: starts s3rver (a fake
// S3 server from npm) on 127.0.0.1 and stores every file below a folder in one bucket, the key
// being the file's path relative to that folder (e.g. Device/Firmwares/a.bin).
// Usage: node s3-server.js <folder> [port=4568] [bucket=firmware]
// Access key and secret key are both S3RVER.
const S3rver = require('s3rver');
const fs = require('fs');
const http = require('http');
const os = require('os');
const path = require('path');

const [folder, port = '4568', bucket = 'firmware'] = process.argv.slice(2);
if (!folder) {
  console.error('usage: node s3-server.js <folder> [port] [bucket]');
  process.exit(2);
}

function files(dir) {
  return fs.readdirSync(dir, { withFileTypes: true }).flatMap((entry) => {
    const full = path.join(dir, entry.name);
    return entry.isDirectory() ? files(full) : [full];
  });
}

function put(key, body) {
  return new Promise((resolve, reject) => {
    const request = http.request({ host: '127.0.0.1', port: +port, method: 'PUT',
      path: `/${bucket}/${key.split('/').map(encodeURIComponent).join('/')}`,
      headers: { 'Content-Length': body.length } }, (response) => {
      response.resume();
      response.statusCode === 200 ? resolve() : reject(new Error(`PUT ${key}: ${response.statusCode}`));
    });
    request.on('error', reject);
    request.end(body);
  });
}

const server = new S3rver({
  address: '127.0.0.1',
  port: +port,
  silent: true,
  directory: fs.mkdtempSync(path.join(os.tmpdir(), 's3rver-')),
  configureBuckets: [{ name: bucket }],
});

server.run().then(async () => {
  for (const file of files(folder)) {
    await put(path.relative(folder, file).split(path.sep).join('/'), fs.readFileSync(file));
  }
  console.log(`s3 stand-in: bucket ${bucket} on http://127.0.0.1:${port}`);
}).catch((error) => {
  console.error(error.message);
  process.exit(1);
});
