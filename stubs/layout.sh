#!/usr/bin/env bash
# Stand-in for a web server's Windows/IIS folders: lays out, in the current folder (the service's working
# folder), the paths that WebServerWatcher and the Web Deploy stand-in compute for windir=C:\windows. On Linux
# each such path is one name holding backslashes. With a machine name, the same layout goes under the
# folder of that name (a second, "remote" web server for the Web Deploy stand-in).
# Usage: stubs/layout.sh [MACHINE]
set -eu
here=$PWD
prefix=
[ $# -gt 0 ] && prefix=$here/$1
root=${prefix:-$here}
sites=$here/sites
mkdir -p "$root"
cd "$root"
config='C:\windows\system32\inetsrv\config'
mkdir -p "$config/schema" 'C:\windows\system32\inetsrv'
# the site folders: physicalPath is the same on every machine; a remote machine keeps them under its folder
mkdir -p "$prefix$sites/default" "$prefix$sites/app1"
[ -f "$prefix$sites/default/index.html" ] || echo '<html>default</html>' > "$prefix$sites/default/index.html"
[ -f "$config/applicationhost.config" ] || cat > "$config/applicationhost.config" <<XML
<?xml version="1.0" encoding="UTF-8"?>
<configuration>
  <system.applicationHost>
    <applicationPools>
      <add name="DefaultAppPool" managedRuntimeVersion="v4.0" />
      <add name="App1Pool" managedRuntimeVersion="v4.0">
        <processModel identityType="SpecificUser" userName="app1" password="app1secret" />
      </add>
    </applicationPools>
    <sites>
      <site name="Default Web Site" id="1">
        <application path="/" applicationPool="DefaultAppPool">
          <virtualDirectory path="/" physicalPath="$sites/default" />
        </application>
      </site>
      <site name="App1" id="2">
        <application path="/" applicationPool="App1Pool">
          <virtualDirectory path="/" physicalPath="$sites/app1" />
        </application>
      </site>
    </sites>
  </system.applicationHost>
</configuration>
XML
[ -f "$config/schema/IIS_schema.xml" ] || echo '<configSchema><sectionSchema name="system.applicationHost/sites" /></configSchema>' > "$config/schema/IIS_schema.xml"
# the code loads "<config>\applicationhost.config" and watches the folder "<config>": one file under both names
ln -sfn "$config/applicationhost.config" "$config"'\applicationhost.config'
for fw in Framework Framework64; do
  dir='C:\windows\microsoft.net'/$fw/v4.0.30319/Config
  mkdir -p "$dir"
  [ -f "$dir/machine.config" ] || echo '<configuration><appSettings /></configuration>' > "$dir/machine.config"
  [ -f "$dir/web.config" ] || echo '<configuration><system.web /></configuration>' > "$dir/web.config"
done
# the watcher opens the LocalMachine store "MY", Windows' name for Mono's "My" (Mono's names are case-sensitive)
if [ $# -eq 0 ] && [ -w /usr/share ]; then
  mkdir -p /usr/share/.mono/certs/My
  [ -L /usr/share/.mono/certs/MY ] || rmdir /usr/share/.mono/certs/MY 2>/dev/null || true
  [ -e /usr/share/.mono/certs/MY ] || ln -s My /usr/share/.mono/certs/MY
fi
# the GAC folder: with MONO_GAC_PREFIX set, it is that prefix's GAC (Mono's watcher does not follow a linked
# folder, so the GAC links to it), and gacutil -i -root "${MONO_GAC_PREFIX%%:*}/lib" is seen
mkdir -p 'C:\windows\Assembly'
if [ $# -eq 0 ] && [ -n "${MONO_GAC_PREFIX:-}" ]; then
  gac=${MONO_GAC_PREFIX%%:*}/lib/mono/gac
  mkdir -p "$(dirname "$gac")"
  [ -L "$gac" ] || rmdir "$gac" 2>/dev/null || true
  ln -sfn "$root/C:\windows\Assembly" "$gac"
fi
