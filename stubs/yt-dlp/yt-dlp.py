#!/usr/bin/env python3
# Stand-in for yt-dlp (YouTube and SoundCloud can't be reached here). Serves the files in
# $BOOMBOX_MEDIA_DIR: id = file name without extension, title = its title tag; a sub-folder is a
# playlist. Unknown arguments are ignored.
import os, re, shutil, subprocess, sys
from urllib.parse import urlparse, parse_qs

VALUED = {'-f', '--max-filesize', '--socket-timeout', '--retries', '--fragment-retries',
          '--ffmpeg-location', '--cookies', '--cookies-from-browser', '--js-runtimes',
          '--encoding', '--playlist-items', '-o', '--print', '--match-filter'}


def fail(msg):
    sys.stderr.write('ERROR: ' + msg + '\n')
    sys.exit(1)


def probe(path, entry):
    # The mod puts its tools folder (ffprobe.exe) first on PATH.
    for exe in ('ffprobe.exe', 'ffprobe'):
        try:
            r = subprocess.run([exe, '-v', 'error', '-show_entries', entry, '-of',
                                'default=nw=1:nk=1', path], capture_output=True, encoding='utf-8')
            return (r.stdout.strip().splitlines() or [''])[0]
        except FileNotFoundError:
            pass
    return ''


def media(root):
    # Files of sub-folders too, as playlist entries are downloaded by id.
    found = {}
    for folder, dirs, files in sorted(os.walk(root)):
        for name in sorted(files):
            found.setdefault(os.path.splitext(name)[0], os.path.join(folder, name))
    return found


def entry(path, site, user):
    vid, ext = os.path.splitext(os.path.basename(path))
    url = ('https://soundcloud.com/%s/%s' % (user, vid) if site == 'soundcloud'
           else 'https://www.youtube.com/watch?v=' + vid)
    return {'id': vid, 'ext': ext[1:], 'path': path, 'webpage_url': url, 'url': url,
            # Ogg keeps its tags on the stream, not the container.
            'title': probe(path, 'format_tags=title:stream_tags=title') or vid,
            'duration': probe(path, 'format=duration') or None}


def render(template, info):
    def field(m):
        names, _, default = m.group(1).partition('|')
        for name in names.split(','):
            if info.get(name) is not None:
                return str(info[name])
        return default or 'NA'
    return re.sub(r'%\(([^)]*)\)s', field, template)


def targets(target, root):
    files = media(root)
    if target.startswith('ytsearch'):
        words = set(re.findall(r'\w+', target.partition(':')[2].lower()))
        def score(info):
            return len(words & set(re.findall(r'\w+', info['title'].lower())))
        # max() keeps the first of equal scores, so ties go to the first id in name order.
        best = max((entry(files[k], 'youtube', None) for k in sorted(files)), key=score, default=None)
        return [best] if best and score(best) else []
    u = urlparse(target)
    host, parts = u.netloc.lower(), [p for p in u.path.split('/') if p]
    site, user, vid, folder = 'youtube', None, None, None
    if host.endswith('youtu.be') and parts:
        vid = parts[0]
    elif host.endswith('youtube.com') and parts[:1] == ['watch']:
        vid = parse_qs(u.query).get('v', [None])[0]
    elif host.endswith('youtube.com') and parts[:1] == ['playlist']:
        folder = parse_qs(u.query).get('list', [None])[0]
    elif host.endswith('soundcloud.com') and len(parts) == 3 and parts[1] == 'sets':
        site, user, folder = 'soundcloud', parts[0], parts[2]
    elif host.endswith('soundcloud.com') and len(parts) == 2:
        site, user, vid = 'soundcloud', parts[0], parts[1]
    else:
        fail('Unsupported URL: ' + target)
    if folder is not None:
        path = os.path.join(root, folder)
        if not folder or not os.path.isdir(path):
            fail('[%s:playlist] %s: The playlist does not exist' % (site, folder))
        names = sorted(n for n in os.listdir(path) if os.path.isfile(os.path.join(path, n)))
        return [entry(os.path.join(path, n), site, user) for n in names]
    if vid not in files:
        fail('[%s] %s: Video unavailable' % (site, vid))
    return [entry(files[vid], site, user)]


def main(argv):
    opts, flags, target, i = {}, set(), None, 0
    while i < len(argv):
        a = argv[i]
        if a == '--':
            target = argv[i + 1] if i + 1 < len(argv) else None
            break
        if a in VALUED and i + 1 < len(argv):
            opts[a] = argv[i + 1]
            i += 1
        else:
            flags.add(a)
        i += 1
    if '--version' in flags:
        print('2025.12.01')
        return 0
    if '-U' in flags:
        print('yt-dlp is up to date (stand-in)')
        return 0
    if not target:
        fail('You must provide at least one URL.')
    root = os.environ.get('BOOMBOX_MEDIA_DIR')
    if not root or not os.path.isdir(root):
        fail('BOOMBOX_MEDIA_DIR is not a folder')

    # "after_move:filepath" -> stage prefix dropped, a bare field name becomes %(filepath)s.
    template = re.sub(r'^\w+:', '', opts.get('--print', ''))
    if re.fullmatch(r'[\w.]+', template):
        template = '%(' + template + ')s'
    download = '--skip-download' not in flags and ('--print' not in opts or '--no-simulate' in flags)

    infos = targets(target, root)
    m = re.fullmatch(r'(\d*):(\d*)', opts.get('--playlist-items', ''))
    if m:
        infos = infos[int(m.group(1) or 1) - 1:int(m.group(2)) if m.group(2) else None]
    limit = re.search(r'duration\s*<=\??\s*(\d+)', opts.get('--match-filter', ''))
    for info in infos:
        if not download:
            if template:
                print(render(template, info))
            continue
        if limit and info['duration'] and float(info['duration']) > int(limit.group(1)):
            print('[download] %s does not pass filter (%s), skipping ..'
                  % (info['title'], opts['--match-filter']))
            continue
        out = os.path.abspath(render(opts.get('-o', '%(id)s.%(ext)s'), info))
        shutil.copyfile(info['path'], out)
        if template:
            print(render(template, dict(info, filepath=out)))
    return 0


if __name__ == '__main__':
    sys.exit(main(sys.argv[1:]))
