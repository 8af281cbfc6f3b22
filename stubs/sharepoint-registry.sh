#!/usr/bin/env bash
# Stand-in for an installed SharePoint: writes (or removes) the registry values SharePoint's setup
# leaves under HKLM\SOFTWARE\Microsoft\Shared Tools\Web Server Extensions, in Mono's registry store
# (MONO_REGISTRY_PATH, else /etc/mono/registry).
#   stubs/sharepoint-registry.sh install [15.0|14.0|16.0|12.0]   (default 15.0, SharePoint 2013)
#   stubs/sharepoint-registry.sh remove
set -euo pipefail
store="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/shared tools/web server extensions"
case "${1:-}" in
  install)
    version="${2:-15.0}"
    mkdir -p "$store/$version/wss/installedproducts"
    printf '<values>\n<value name="Version"\ntype="string">%s.4569.1000</value>\n</values>' "$version" > "$store/$version/values.xml"
    # The product code of SharePoint Server 2013 (its edition).
    printf '<values>\n<value name="90150000-110D-0000-1000-0000000FF1CE"\ntype="string">C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C</value>\n</values>' > "$store/$version/wss/installedproducts/values.xml"
    echo "SharePoint $version recorded in $store" ;;
  remove)
    rm -rf "$store"
    echo "SharePoint registry values removed from $store" ;;
  *)
    echo "usage: $0 install [version] | remove" >&2; exit 2 ;;
esac
