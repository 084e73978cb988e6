// Stand-in for the device on the serial port: reads command lines on stdin (the far end of the
// pseudo-terminal) and answers each with one line "OK <command>" ending in CR LF, the OK
// coloured by ANSI escape codes as the device's terminal output is.
const readline = require('readline');

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  const command = line.replace(/\r$/, '');
  if (command !== '') {
    process.stdout.write(`\x1b[32mOK\x1b[0m ${command}\r\n`);
  }
});
